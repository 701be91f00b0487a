using UnityEngine;

namespace LoreAccurateDemigods
{
    // A Mjolnir for effects: the MjolnirModel from the hammer's prefab, cloned, with the clone's
    // own model script switched off.
    internal static class MjolnirCopy
    {
        /// <summary>
        /// Cached after the first successful lookup. A failed lookup is not cached, so a later call
        /// tries again.
        /// </summary>
        static MjolnirModel source;

        public static GameObject Make()
        {
            if (source == null)
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab(GodItems.WholeMjolnir);
                if (prefab == null)
                {
                    return null;
                }
                Transform attach = prefab.transform.Find("attach");
                // Searches under "attach" when it exists, else the whole prefab. Inactive children
                // are included.
                MjolnirModel[] found = (attach != null ? attach : prefab.transform).GetComponentsInChildren<MjolnirModel>(true);
                source = found.Length > 0 ? found[0] : null;
                if (source == null)
                {
                    return null;
                }
            }
            GameObject hammer = UnityEngine.Object.Instantiate(source.gameObject);
            hammer.name = "mjolnir_copy";
            // The clone has no parent, so copying the world scale keeps the size it had inside the
            // prefab.
            hammer.transform.localScale = source.transform.lossyScale;
            MjolnirModel copy = hammer.GetComponent<MjolnirModel>();
            if (copy != null)
            {
                copy.enabled = false; // the copy is posed by whoever made it
            }
            return hammer;
        }

        // Length in world units; 0.6 when there is no model.
        public static float Length(GameObject copy)
        {
            MjolnirModel model = copy != null ? copy.GetComponent<MjolnirModel>() : null;
            // Model length scaled by the copy's world y scale.
            return model != null ? model.Length * copy.transform.lossyScale.y : 0.6f;
        }
    }
}
