/*
 * Wraps one troll character and resolves its Humanoid cast, MonsterAI and ZNetView once in the
 * constructor, then builds the three section capabilities from them. Each capability stays null
 * when the Valheim part it needs is missing. The identity and ownership members all read through
 * Network and IsValid. EnsureId asks TrollRegistry for the id instead of reading the ZDO directly.
 */
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Core
{
    /// <summary>Owns the character that belongs to one spawned troll plus the Valheim references the decorators need, and assembles the three section capabilities: every field is resolved once here instead of at each call site.</summary>
    internal sealed class TrollContext : ITrollIdentity, ITrollOwnership
    {
        internal TrollContext(Character character)
        {
            Character = character;
            Humanoid = character as Humanoid;
            // AI and Network must be set before Capabilities, which reads them; a null character
            // leaves all of them null. Movement needs both the character and the AI.
            AI = character != null ? character.GetComponent<MonsterAI>() : null;
            Network = character != null ? character.GetComponent<ZNetView>() : null;
            Capabilities = new TrollCapabilities(
                character != null && AI != null ? new ValheimTrollMovement(character, AI) : null,
                Humanoid != null ? new ValheimTrollCombat(Humanoid) : null,
                Network != null ? new ValheimTrollInventory(Network) : null);
            // Tag reads Character, so this log must come after Character is assigned.
            ModLog.Verbose("TrollContext: built for " + Tag + " - ai " + (AI != null) + ", network " + (Network != null) + ", humanoid " + (Humanoid != null) + ", capabilities complete " + Capabilities.Complete);
        }

        internal Character Character { get; }
        internal Humanoid Humanoid { get; }
        internal MonsterAI AI { get; }
        internal ZNetView Network { get; }
        internal TrollCapabilities Capabilities { get; }

        internal bool IsAlive { get { return Character != null && !Character.IsDead(); } }
        internal Vector3 Position { get { return Character != null ? Character.transform.position : Vector3.zero; } }
        internal string Tag { get { return TrollTaming.Tag(Character); } }

        public string Id
        {
            // IsValid checks Network for null and validity before GetZDO is called. A missing
            // view, a missing ZDO or an unset "stt_id" key all give "".
            get { ZDO zdo = IsValid ? Network.GetZDO() : null; return zdo != null ? zdo.GetString("stt_id", "") : ""; }
        }
        public string Name { get { return Character != null ? Character.GetHoverName() : ""; } }
        public long OwnerId { get { return TrollTaming.Owner(Character); } }
        public bool IsValid { get { return Character != null && Network != null && Network.IsValid(); } }
        /// <summary>
        /// IsValid short-circuits first, so Network.IsOwner is never called on a null view.
        /// </summary>
        public bool IsOwner { get { return IsValid && Network.IsOwner(); } }

        internal string EnsureId()
        {
            // The log treats an empty id from TrollRegistry as "(none, not owner)" and passes the
            // empty string back unchanged.
            string id = TrollRegistry.IdOf(Character);
            ModLog.Verbose("TrollContext: " + Tag + " id " + (id.Length > 0 ? id : "(none, not owner)"));
            return id;
        }
    }
}
