// Stand-in for the game (Valheim): skeleton types, filled in by their owners.
using UnityEngine;
public partial class Character : MonoBehaviour
{
    public void Damage(HitData hit) { }
    public void RPC_Damage(long sender, HitData hit) { }
}
public partial class Humanoid : Character { }
public partial class Player : Humanoid
{
    public void SetMaxEitr(float eitr, bool flashBar) { }
    public void Load(ZPackage pkg) { }
}
public partial class ZPackage { }
public partial class HitData
{
    public partial struct DamageTypes { }
}
public partial class StatusEffect : ScriptableObject
{
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
}
public partial class SE_Stats : StatusEffect { }
public partial class SEMan { }
public partial class Attack { }
public partial class MonsterAI : BaseAI { }
public partial class BaseAI : MonoBehaviour { }
public partial class Skills : MonoBehaviour
{
    public enum SkillType { None = 0 }
}
public partial class VisEquipment : MonoBehaviour { }
