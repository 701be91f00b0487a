// Stands in for the game's Player: a Humanoid with stamina, skills, an ID and name, attaching to
// seats and steering doodads, and, for the local player, input: each frame Update reads ZInput and
// hands it to SetControls, which moves, jumps, dodges, blocks and starts attacks; the hide key
// sheathes or draws the hand items. Messages shown to the player are kept in m_messages (stand-in
// API, printed by the host) and passed to MessageHud. The host makes a Player the local one with
// SetLocalPlayer.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    // The fields of an item's shared data that change the wearer's stats.
    private static readonly FieldInfo[] s_equipmentModifierSourceFields = System.Array.FindAll(
        typeof(ItemDrop.ItemData.SharedData).GetFields(), f => f.FieldType == typeof(float) && f.Name.EndsWith("Modifier"));

    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeStaminaUsage = 10f;
    public bool m_aiSkipTarget;
    public StatusEffect m_guardianPower;
    // No building or crafting costs (the game's cheat).
    public bool m_noPlacementCost;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    // Stand-in API: the messages shown to this player, localized, oldest first.
    public List<string> m_messages = new List<string>();

    private Skills m_skills;
    private float m_stamina;
    private float m_staminaRegenTimer;
    private float m_queuedAttackTimer;
    private float m_dodgeTimer;
    private bool m_crouchToggled;
    private bool m_autoRun;
    private bool m_pvp;
    private string m_group = "";
    private string m_emoteState = "";
    private long m_playerID;
    private string m_playerName = "Stranger";
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private IDoodadController m_doodadController;
    private List<Piece> m_buildPieces = new List<Piece>();

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetPlayer(long playerID) => s_players.Find(p => p.GetPlayerID() == playerID);

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        m_stamina = m_maxStamina;
        m_customData = new Dictionary<string, string>();
        m_messages = new List<string>();
        m_buildPieces = new List<Piece>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_playerID = m_nview.GetZDO().m_uid.ID;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    // Stand-in API for the host: this player takes the input.
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public string GetGroup() => m_group;

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    public override bool IsPVPEnabled() => m_pvp;

    public override bool IsPlayer() => true;

    public override string GetHoverName() => m_playerName;

    public override string GetHoverText() => GetHoverName();

    private void Update()
    {
        if (m_localPlayer != this || IsDead())
        {
            return;
        }
        bool take = TakeInput();
        Vector3 move = Vector3.zero;
        if (take)
        {
            move.x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
            move.z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        }
        bool blockHold = take && ZInput.GetButton("Block");
        bool jump = take && ZInput.GetButtonDown("Jump");
        // Jump while blocking is the dodge.
        bool dodge = jump && blockHold;
        SetControls(move, take && ZInput.GetButtonDown("Attack"), take && ZInput.GetButton("Attack"),
            take && ZInput.GetButtonDown("SecondaryAttack"), take && ZInput.GetButton("SecondaryAttack"),
            take && ZInput.GetButtonDown("Block"), blockHold, jump && !dodge, take && ZInput.GetButtonDown("Crouch"),
            take && ZInput.GetButton("Run"), take && ZInput.GetButtonDown("AutoRun"), dodge);
        if (take && ZInput.GetButtonDown("Use"))
        {
            Interact();
        }
        // The hide key sheathes what is in the hands, or draws it again.
        if (take && ZInput.GetButtonDown("Hide") && !HideHandItems())
        {
            ShowHandItems();
        }
    }

    private bool TakeInput() => m_localPlayer == this && !Menu.IsVisible() && !TextInput.IsVisible();

    // The move direction is taken relative to where the player looks.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (crouch)
        {
            m_crouchToggled = !m_crouchToggled;
        }
        if (autoRun)
        {
            m_autoRun = !m_autoRun;
        }
        m_attackHold = attackHold || secondaryAttackHold;
        m_blocking = blockHold;
        if (IsAttached())
        {
            if (m_doodadController != null && m_doodadController.IsValid())
            {
                m_doodadController.ApplyControlls(movedir, GetLookDir(), run, autoRun, blockHold);
            }
            if (jump)
            {
                StopDoodadControl();
                AttachStop();
            }
            SetMoveDir(Vector3.zero);
            return;
        }
        if (m_autoRun && movedir.z <= 0f)
        {
            movedir.z = 1f;
        }
        Vector3 look = GetLookDir();
        look.y = 0f;
        Quaternion yaw = look.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(look) : transform.rotation;
        SetMoveDir(yaw * Vector3.ClampMagnitude(movedir, 1f));
        SetRun(run);
        if (attack && !StartAttack(null, false))
        {
            m_queuedAttackTimer = 0.5f;
        }
        else if (!attack && m_queuedAttackTimer > 0f && StartAttack(null, false))
        {
            m_queuedAttackTimer = 0f;
        }
        if (secondaryAttack)
        {
            StartAttack(null, true);
        }
        if (dodge)
        {
            Dodge(GetMoveDir());
        }
        else if (jump)
        {
            Jump();
        }
    }

    private void Dodge(Vector3 dir)
    {
        if (!IsOnGround() || InDodge() || InAttack() || !HaveStamina(m_dodgeStaminaUsage))
        {
            return;
        }
        UseStamina(m_dodgeStaminaUsage);
        m_dodgeTimer = 0.7f;
        Vector3 way = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
        m_body.linearVelocity = way * 6f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("dodge");
        }
    }

    public override bool InDodge() => m_dodgeTimer > 0f;

    // Uses the nearest Interactable the player looks at, up to 3 m from the eye.
    private void Interact()
    {
        float best = float.MaxValue;
        Interactable use = null;
        foreach (RaycastHit hit in Physics.RaycastAll(GetEyePoint(), GetLookDir(), 3f))
        {
            Interactable found = hit.collider.GetComponentInParent<Interactable>();
            if (found != null && hit.distance < best && hit.collider.GetComponentInParent<Player>() != this)
            {
                best = hit.distance;
                use = found;
            }
        }
        use?.Interact(this, false, false);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        if (m_queuedAttackTimer > 0f) m_queuedAttackTimer -= dt;
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        if (m_staminaRegenTimer > 0f)
        {
            m_staminaRegenTimer -= dt;
        }
        else
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }
        if (m_attached)
        {
            if (m_attachPoint == null)
            {
                AttachStop();
            }
            else
            {
                transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
            }
        }
    }

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    // Spends stamina (a negative amount gives it back); spending holds off regeneration for a moment.
    public override void UseStamina(float stamina)
    {
        m_stamina = Mathf.Clamp(m_stamina - stamina, 0f, m_maxStamina);
        if (stamina > 0f)
        {
            m_staminaRegenTimer = m_staminaRegenDelay;
        }
    }

    public void AddStamina(float stamina)
    {
        m_stamina = Mathf.Clamp(m_stamina + stamina, 0f, m_maxStamina);
    }

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    // A factor between 0.5 and 1 that the skill pushes up: low skill hits vary more and weaker.
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        float factor = m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
        return Random.Range(Mathf.Lerp(0.5f, 1f, factor), 1f);
    }

    // Worn items change the speed by their movement modifiers; running skill adds up to a quarter.
    protected override float GetJogSpeedFactor() => 1f + GetEquipmentMovementModifier();

    protected override float GetRunSpeedFactor() => GetJogSpeedFactor() + 0.25f * (m_skills != null ? m_skills.GetSkillFactor(Skills.SkillType.Run) : 0f);

    private float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_equipped)
            {
                sum += item.m_shared.m_movementModifier;
            }
        }
        return sum;
    }

    // The armour of everything worn.
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_equipped)
            {
                armor += item.GetArmor();
            }
        }
        return armor;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool repeat = true)
    {
        m_messages.Add(Localization.instance.Localize(msg));
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    protected override void OnDeath()
    {
        Message(MessageHud.MessageType.Center, "$msg_youdied");
        base.OnDeath();
    }

    public void FaceLookDirection()
    {
        Vector3 look = GetLookDir();
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(look);
        }
    }

    // From the point toward what the eye looks at, 50 m out.
    public Vector3 GetAimDir(Vector3 fromPoint) => (GetEyePoint() + GetLookDir() * 50f - fromPoint).normalized;

    public bool IsDrawingBow() => m_currentAttack != null && m_currentAttack.m_bowDraw && m_attackHold;

    public float GetAttackDrawPercentage() => m_currentAttack != null && m_currentAttack.m_bowDraw ? m_currentAttack.GetDrawPercentage() : 0f;

    public bool StartGuardianPower()
    {
        if (m_guardianPower == null || IsDead())
        {
            return false;
        }
        m_seman.AddStatusEffect(m_guardianPower, true);
        return true;
    }

    public void StartEmote(string emote)
    {
        m_emoteState = emote;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("emote_" + emote);
        }
    }

    private void StopEmote()
    {
        if (m_emoteState.Length > 0 && m_zanim != null)
        {
            m_zanim.SetTrigger("emote_stop");
        }
        m_emoteState = "";
    }

    public bool InEmote() => m_emoteState.Length > 0;

    // No teleports here, and interiors sit high above the world as in the game.
    public bool IsTeleporting() => false;

    public bool InInterior() => transform.position.y > 3000f;

    /// <summary>
    /// Always false in this stub; in the game it is true while a building tool is out and pieces
    /// are being placed.
    /// </summary>
    public bool InPlaceMode() => false;

    public bool NoCostCheat() => m_noPlacementCost;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached)
        {
            return;
        }
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        m_lastAttachBody = attachPoint.GetComponentInParent<Rigidbody>();
        if (m_zanim != null)
        {
            m_zanim.SetBool(attachAnimation, true);
        }
        if (hideWeapons)
        {
            HideHandItems();
        }
        if (m_body != null)
        {
            m_body.linearVelocity = Vector3.zero;
            m_body.isKinematic = true;
        }
        SetMoveDir(Vector3.zero);
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }
        if (m_zanim != null)
        {
            m_zanim.SetBool(m_attachAnimation, false);
        }
        if (m_body != null)
        {
            m_body.isKinematic = false;
        }
        m_attached = false;
        m_attachPoint = null;
    }

    public override bool IsAttached() => m_attached;

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid())
        {
            controller.OnUseStop(this);
        }
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public Ship GetControlledShip() => m_doodadController != null && m_doodadController.IsValid() ? m_doodadController.GetControlledComponent() as Ship : null;

    // Every piece is known; building one takes its resources unless costs are off.
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        // With IsKnown this stub answers true for every piece, while the game answers true only
        // for pieces the player has learned.
        if (mode == RequirementMode.IsKnown || m_noPlacementCost)
        {
            return true;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    // The pieces ZNetScene knows that this player may build.
    private void UpdateAvailablePiecesList()
    {
        m_buildPieces.Clear();
        if (ZNetScene.instance == null)
        {
            return;
        }
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && HaveRequirements(piece, RequirementMode.IsKnown))
            {
                m_buildPieces.Add(piece);
            }
        }
    }

    public List<Piece> GetBuildPieces() => m_buildPieces;

    // The recipes ObjectDB holds that make an item.
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null)
        {
            return;
        }
        // Unlike the game, which lists only the recipes the player has learned, this stub takes
        // every recipe whose m_item is set.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_item != null)
            {
                available.Add(recipe);
            }
        }
    }
}
