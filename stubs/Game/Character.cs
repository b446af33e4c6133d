// Stand-in for the game's characters (global namespace, as the game has it): Character,
// Humanoid and Player with health, stamina, the host's flags, fall tracking and fall damage,
// controls and emotes; HitData; the input, camera, HUD and network views the plug-in reads;
// emotes, localization and small utilities. The game itself cannot be had here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    // Set by the host.
    public bool m_inWater, m_attached, m_dead;
    /// <summary>The highest point of this fall; landing more than 4 m below it hurts.</summary>
    protected float m_maxAirAltitude;
    protected Rigidbody m_body;
    protected ZNetView m_nview;
    internal string CurrentEmote;

    public bool IsOnGround() => m_body != null && m_body.OnGround;
    public bool IsDead() => m_dead;
    public bool InWater() => m_inWater;
    public bool IsAttached() => m_attached;
    public virtual float GetStamina() => 0f;
    public virtual void UseStamina(float amount) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health = Mathf.Max(0f, m_health - hit.m_damage.m_damage);
        Console.WriteLine($"[Game] {name} takes {hit.m_damage.m_damage:0.#} {hit.m_hitType} damage, health {m_health:0.#}");
        if (m_health <= 0f) m_dead = true;
    }

    private void StopEmote() => CurrentEmote = null;

    /// <summary>Puts the character there at rest; a fall starts from there.</summary>
    public void TeleportTo(Vector3 pos)
    {
        m_body.position = pos;
        m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = pos.y;
    }

    /// <summary>Gravity in the air, standing on the ground, fall tracking and fall damage.</summary>
    protected void UpdateMotion(float dt)
    {
        if (m_body == null) return;
        float y = transform.position.y;
        if (IsOnGround())
        {
            float fall = m_maxAirAltitude - y;
            if (fall > 4f)
            {
                var hit = new HitData { m_hitType = HitData.HitType.Fall };
                hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
                Damage(hit);
            }
            m_maxAirAltitude = y;
            m_body.linearVelocity = new Vector3(0f, Mathf.Max(0f, m_body.linearVelocity.y), 0f);
        }
        else
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            m_body.linearVelocity += Vector3.down * (9.81f * dt);
        }
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_shoulderItem;

    /// <summary>Wears the item on the shoulders (null: nothing) and shows it.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_shoulderItem = item;
        GetComponent<VisEquipment>()?.SetShoulderItem(item?.m_dropPrefab != null ? item.m_dropPrefab.name : "");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;
    public string m_playerName = "";
    // What SetControls was last given.
    public Vector3 m_moveDir;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold, m_jump, m_crouch, m_run, m_autoRun, m_dodge;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_maxAirAltitude = transform.position.y;
    }

    // The game's input and UI handling; the stand-in has none of its own.
    public void Update() { }

    private void FixedUpdate() => UpdateMotion(Time.fixedDeltaTime);

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold; m_block = block; m_blockHold = blockHold; m_jump = jump;
        m_crouch = crouch; m_run = run; m_autoRun = autoRun; m_dodge = dodge;
    }

    // No chat, menu or console in the stand-in takes the keys away.
    private bool TakeInput() => true;

    public override float GetStamina() => m_stamina;
    public override void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => Console.WriteLine("[HUD " + type + "] " + msg);

    public string GetPlayerName() => m_playerName;

    public void StartEmote(string emote, bool oneShot = true) => CurrentEmote = emote;
}

public class HitData
{
    public enum HitType { Undefined, Fall }

    public struct DamageTypes { public float m_damage; }

    [Serializable]
    public struct DamageModPair { }

    public HitType m_hitType;
    public DamageTypes m_damage;
}

/// <summary>Buttons the host presses (down on one frame) and holds.</summary>
public static class ZInput
{
    static readonly Dictionary<string, int> Pressed = new Dictionary<string, int>();
    static readonly HashSet<string> Held = new HashSet<string>();

    /// <summary>Down on the next frame stepped.</summary>
    public static void Press(string button) => Pressed[button] = Time.frameCount + 1;
    public static void Hold(string button, bool down) { if (down) Held.Add(button); else Held.Remove(button); }

    public static bool GetButtonDown(string button) => Pressed.TryGetValue(button, out int f) && f == Time.frameCount;
    public static bool GetButton(string button) => Held.Contains(button) || GetButtonDown(button);
    // No gamepad is connected.
    public static float GetJoyLeftStickY() => 0f;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public int m_staminaFlashes;
    private void Awake() => instance = this;

    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashes++;
        Console.WriteLine("[HUD] the stamina bar flashes empty");
    }
}

public class ZDO
{
    /// <summary>This peer's session; a ZDO it made is its own.</summary>
    public const long LocalSession = 1;
    public long m_owner = LocalSession;
    readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

    public void Set(string name, int value) => _ints[name] = value;
    public int GetInt(string name, int defaultValue = 0) => _ints.TryGetValue(name, out int v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZDO.LocalSession;
}

public enum Emotes
{
    Wave,
    Cheer,
    [Emote(OneShot = false)] Sit,
    [Emote(OneShot = false)] Dance,
}

[AttributeUsage(AttributeTargets.Field)]
public class Emote : Attribute
{
    public bool OneShot = true;

    /// <summary>Starts the emote on the local player.</summary>
    public static void DoEmote(Emotes emote)
    {
        var attr = (Emote)GetCustomAttribute(typeof(Emotes).GetField(emote.ToString()), typeof(Emote));
        Player.m_localPlayer?.StartEmote(emote.ToString().ToLower(), attr?.OneShot ?? true);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => _words[key] = value;

    /// <summary>Each $token from the table; an unknown one stays as it is.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => _words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}

public static class Utils
{
    /// <summary>Depth-first search of the children by name.</summary>
    public static Transform FindChild(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            var c = parent.GetChild(i);
            if (c.name == name) return c;
            var found = FindChild(c, name);
            if (found != null) return found;
        }
        return null;
    }
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a: the same on every run and machine.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
