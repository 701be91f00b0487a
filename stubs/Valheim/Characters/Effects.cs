// Stands in for the game's EffectList, ZSFX, FootStep and LevelEffects. An EffectList makes a copy
// of each of its prefabs at a point (short-lived: one without a ZNetView is gone after 10 s). A ZSFX
// plays one of its clips through its AudioSource. FootStep keeps which step effects go with which
// motion and ground. LevelEffects keeps the colour shift of each creature level above the first.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, Vector3 hitDir = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || !data.m_enabled || data.m_prefab == null)
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }
            if (scale != 1f)
            {
                go.transform.localScale *= scale;
            }
            if (go.GetComponent<ZNetView>() == null)
            {
                UnityEngine.Object.Destroy(go, 10f);
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_vol = 1f;

    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
    }

    private void Start()
    {
        if (m_audioSource != null && m_audioClips.Length > 0)
        {
            m_audioSource.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
            m_audioSource.volume = m_vol;
            m_audioSource.Play();
        }
    }

    public void SetVolumeModifier(float v)
    {
        if (m_audioSource != null)
        {
            m_audioSource.volume = m_vol * v;
        }
    }
}

public class FootStep : MonoBehaviour
{
    [Flags]
    public enum MotionType
    {
        Walk = 1,
        Jog = 2,
        Run = 4,
        Swimming = 8
    }

    [Flags]
    public enum GroundMaterial
    {
        Default = 1,
        Water = 2
    }

    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType = MotionType.Jog;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_hue;
        public float m_saturation;
        public float m_value;
    }

    // One entry per level from 2 up.
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        Character character = GetComponentInParent<Character>();
        int index = (character != null ? character.GetLevel() : 1) - 2;
        LevelSetup setup = index >= 0 && index < m_levelSetups.Count ? m_levelSetups[index] : null;
        hue = setup != null ? setup.m_hue : 0f;
        saturation = setup != null ? setup.m_saturation : 0f;
        value = setup != null ? setup.m_value : 0f;
    }
}
