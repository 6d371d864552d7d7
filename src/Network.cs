/*
 * Registers and sends every Norns multiplayer message through ZRoutedRpc. Each Broadcast method
 * sends its payload to every peer. The matching RPC_ handler ignores messages from this peer's own
 * id and forwards the rest to the owning system. EnsureRegistered must run before any message can
 * be received; it binds the handlers once per ZRoutedRpc instance and binds again after the
 * instance is replaced. Enum values travel as int, so every peer needs the same enum numbering.
 */
using UnityEngine;

namespace Norns
{
    //=============================================================
    // MULTIPLAYER (dedicato) — tutte le RPC Norn in un solo file per visibilità.
    // =============================================================
    public static class Network
    {
        /// <summary>
        /// These names identify each message on the wire; every peer must use identical strings and
        /// parameter types, or the message is not matched to a handler.
        /// </summary>
        private const string RpcKill = "Norns_Kill";              // Everybody   → XpPatches.AwardLocal(pos, xp, ...)
        private const string RpcFx = "Norns_Fx";                  // Everybody   → SpellFx.Play(kind, a, b)
        private const string RpcWardPulse = "Norns_WardPulse";    // Everybody   → WardRepulsion.ApplyOwned(center)
        private const string RpcVoidPulse = "Norns_VoidPulse";    // Everybody   → MageSpecializations.ApplyVoidPullOwned(center)
        private const string RpcVoidRift = "Norns_VoidRift";      // Everybody   → VoidMageClass.ApplyRiftPullOwned(start, end)
        private const string RpcVoidThread = "Norns_VoidThread";  // Everybody   → MageSpecializationEffects.ReceiveVoidThread(center)
        private const string RpcTimeDilation = "Norns_TimeDilation"; // Everybody → MageSpecializationEffects.ReceiveTimeDilation(center)
        private const string RpcFamiliarDrain = "Norns_FamiliarDrain"; // Everybody → SanguineFamiliar.ReceiveRemoteDrain(playerId, dmg)
        private const string RpcFuryHit = "Norns_FuryHit";             // Everybody → BerserkerFury.ReceiveRemoteHit(playerId, dmg)
        private const string RpcTitanGrasp = "Norns_TitanGrasp"; // Everybody → JotunnClass.ApplyGraspPullOwned(center)
        private const string RpcStandard = "Norns_Standard";     // Everybody → WarlordClass.ReceiveStandard(center, kind, radius)
        private const string RpcTaunt = "Norns_Taunt";           // Everybody → Effects.TauntOwned(center, radius, tauntedBy)
        private const string RpcWarlordAura = "Norns_WarlordAura"; // Everybody → WarlordClass.ReceiveAura(center, tier)

        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handlers, so repeated calls do not
        /// register twice.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        // RPC registrate UNA volta per istanza di ZRoutedRpc.
        public static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // With no instance there is nothing to bind; the marker is cleared so a later instance
            // is always registered fresh.
            if (rpc == null)
            {
                _registeredOn = null;
                return;
            }
            // Same instance as last time means the handlers are already in place.
            if (_registeredOn == rpc) return;

            rpc.Register<Vector3, int, string, string, int>(RpcKill, RPC_Kill);
            rpc.Register<int, Vector3, Vector3>(RpcFx, RPC_Fx);
            rpc.Register<Vector3>(RpcWardPulse, RPC_WardPulse);
            rpc.Register<Vector3>(RpcVoidPulse, RPC_VoidPulse);
            rpc.Register<Vector3, Vector3>(RpcVoidRift, RPC_VoidRift);
            rpc.Register<Vector3>(RpcVoidThread, RPC_VoidThread);
            rpc.Register<Vector3>(RpcTimeDilation, RPC_TimeDilation);
            rpc.Register<long, float>(RpcFamiliarDrain, RPC_FamiliarDrain);
            rpc.Register<long, float>(RpcFuryHit, RPC_FuryHit);
            rpc.Register<Vector3>(RpcTitanGrasp, RPC_TitanGrasp);
            rpc.Register<Vector3, int, float>(RpcStandard, RPC_Standard);
            rpc.Register<Vector3, float, ZDOID>(RpcTaunt, RPC_Taunt);
            rpc.Register<Vector3, int>(RpcWarlordAura, RPC_WarlordAura);
            // Recorded only after every Register call has run, so the marker reflects a completed
            // registration.
            _registeredOn = rpc;
            Plugin.Log.LogInfo("RPC Norns registrati.");
        }

        /// <summary>
        /// True when a message came from this peer itself; every handler uses it to skip its own
        /// broadcast.
        /// </summary>
        private static bool IsSelf(long sender) =>
            ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id;

        public static void BroadcastKill(Vector3 pos, int xp, string contributors, string enemyDescriptor, int nativeBiome)
        {
            // Nothing is sent when no ZRoutedRpc instance exists. Null strings are replaced with
            // empty ones, so the string parameters always carry a value.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcKill,
                pos, xp, contributors ?? string.Empty, enemyDescriptor ?? string.Empty, nativeBiome);
        }

        private static void RPC_Kill(long sender, Vector3 pos, int xp, string contributors, string enemyDescriptor, int nativeBiome)
        {
            if (IsSelf(sender)) return;
            // The final argument marks the award as arriving from a remote broadcast.
            XpPatches.AwardLocal(pos, xp, contributors, enemyDescriptor, nativeBiome, true);
        }

        public static void BroadcastFx(FxKind kind, Vector3 a, Vector3 b)
        {
            // The effect kind is sent as its integer value and cast back on receipt.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcFx, (int)kind, a, b);
        }

        private static void RPC_Fx(long sender, int kind, Vector3 a, Vector3 b)
        {
            if (IsSelf(sender)) return;
            SpellFx.Play((FxKind)kind, a, b);
        }

        public static void BroadcastWardPulse(Vector3 center)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcWardPulse, center);
        }

        private static void RPC_WardPulse(long sender, Vector3 center)
        {
            if (IsSelf(sender)) return;
            WardRepulsion.ApplyOwned(center);
        }

        public static void BroadcastVoidPulse(Vector3 center)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcVoidPulse, center);
        }

        private static void RPC_VoidPulse(long sender, Vector3 center)
        {
            if (IsSelf(sender)) return;
            MageSpecializations.ApplyVoidPullOwned(center);
        }

        public static void BroadcastVoidRiftPull(Vector3 start, Vector3 end)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcVoidRift, start, end);
        }

        private static void RPC_VoidRift(long sender, Vector3 start, Vector3 end)
        {
            if (IsSelf(sender)) return;
            VoidMageClass.ApplyRiftPullOwned(start, end);
        }

        public static void BroadcastTitanGrasp(Vector3 center)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTitanGrasp, center);
        }

        private static void RPC_TitanGrasp(long sender, Vector3 center)
        {
            if (IsSelf(sender)) return;
            JotunnClass.ApplyGraspPullOwned(center);
        }

        public static void BroadcastStandard(Vector3 center, int kind, float radius)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcStandard, center, kind, radius);
        }

        private static void RPC_Standard(long sender, Vector3 center, int kind, float radius)
        {
            if (IsSelf(sender)) return;
            // The standard kind arrives as an int and is converted back to
            // WarlordClass.StandardKind before being handed over.
            WarlordClass.ReceiveStandard(
                center,
                (WarlordClass.StandardKind)kind,
                radius);
        }

        public static void BroadcastTaunt(Vector3 center, float radius, ZDOID tauntedBy)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTaunt,
                center, radius, tauntedBy);
        }

        /// <summary>
        /// The taunting entity is identified by its ZDOID so each peer can resolve it on its own
        /// side.
        /// </summary>
        private static void RPC_Taunt(long sender, Vector3 center, float radius, ZDOID tauntedBy)
        {
            if (IsSelf(sender)) return;
            Effects.TauntOwned(center, radius, tauntedBy);
        }

        public static void BroadcastWarlordAura(Vector3 center, int tier)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcWarlordAura, center, tier);
        }

        private static void RPC_WarlordAura(long sender, Vector3 center, int tier)
        {
            if (IsSelf(sender)) return;
            WarlordClass.ReceiveAura(center, tier);
        }

        public static void BroadcastVoidThread(Vector3 center)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcVoidThread, center);
        }

        private static void RPC_VoidThread(long sender, Vector3 center)
        {
            if (IsSelf(sender)) return;
            MageSpecializationEffects.ReceiveVoidThread(center);
        }

        public static void BroadcastTimeDilation(Vector3 center)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcTimeDilation, center);
        }

        private static void RPC_TimeDilation(long sender, Vector3 center)
        {
            if (IsSelf(sender)) return;
            MageSpecializationEffects.ReceiveTimeDilation(center);
        }

        /// <summary>
        /// Carries the player id rather than an object reference, so the receiver can identify
        /// whose familiar to credit.
        /// </summary>
        public static void BroadcastFamiliarDrain(long playerId, float effectiveDamage)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcFamiliarDrain, playerId, effectiveDamage);
        }

        private static void RPC_FamiliarDrain(long sender, long playerId, float effectiveDamage)
        {
            if (IsSelf(sender)) return;
            SanguineFamiliar.ReceiveRemoteDrain(playerId, effectiveDamage);
        }

        public static void BroadcastFuryHit(long playerId, float effectiveDamage)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcFuryHit, playerId, effectiveDamage);
        }

        private static void RPC_FuryHit(long sender, long playerId, float effectiveDamage)
        {
            if (IsSelf(sender)) return;
            BerserkerFury.ReceiveRemoteHit(playerId, effectiveDamage);
        }
    }
}
