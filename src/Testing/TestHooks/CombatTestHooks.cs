using System;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>Customer steps of the combat strand: arena creatures, creature attacks.</summary>
    internal static class CombatTestHooks
    {
        /// <summary>Tamed trolls further than this from the arena, and not made by a test, are kept by ClearTrolls.</summary>
        private const float ArenaClearMetres = 150f;

        /// <summary>
        /// Reads and writes the AI's private target field directly, so tests can check the target
        /// and clear it without going through the AI's own target logic.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        /// <summary>
        /// Bound once to the private SetTarget so each call skips reflection. It runs the game's
        /// own targeting path, which the direct field write then backs up.
        /// </summary>
        private static readonly Action<MonsterAI, Character> SetTarget =
            AccessTools.MethodDelegate<Action<MonsterAI, Character>>(
                AccessTools.Method(typeof(MonsterAI), "SetTarget"));

        /// <summary>Characters the tests froze; HoldStill keeps them from moving.</summary>
        internal static readonly HashSet<Character> Frozen = new HashSet<Character>();
        /// <summary>
        /// Next Time.time at which GuardKill may log again. Polls are often much faster than that,
        /// so logs are held to one every 2 seconds.
        /// </summary>
        private static float _nextKillLog;
        /// <summary>The last creature spawned - the arena's creature for the test.</summary>
        private static GameObject _lastMob;
        /// <summary>
        /// Snapshot and approach logs each keep their own timer, so one log never holds back the
        /// other.
        /// </summary>
        private static float _nextSnapshotLog;
        private static float _nextNearLog;

        private static HitData Hit(Character attacker, float damage)
        {
            HitData h = new HitData();
            h.m_damage.m_blunt = damage;
            // With no attacker the hit comes from the world origin. The hit point only marks where
            // the blow landed, so the damage still applies.
            h.m_point = attacker != null ? attacker.transform.position : Vector3.zero;
            h.SetAttacker(attacker);
            return h;
        }

        /// <summary>Spawns a creature at an offset from the player, on the ground and facing the player.</summary>
        [TestHook("stt.spawnMob")]
        private static GameObject SpawnMob(string prefab, float dx, float dz)
        {
            GameObject prefabGo = ZNetScene.instance.GetPrefab(prefab);
            if (prefabGo == null)
            {
                throw new Exception(prefab + " prefab missing");
            }

            Vector3 p = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            // Raised 0.3 m above the ground so the creature does not spawn partly inside the
            // terrain and fall through or get stuck.
            p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.3f;
            ModLog.Info("CombatTestHooks: " + prefab + " spawned at " + p.ToString("F0"));
            Vector3 toPlayer = Player.m_localPlayer.transform.position - p;
            toPlayer.y = 0f;
            // A creature spawned on top of the player has no horizontal direction to face. Below
            // 0.1 m (0.01 squared) it keeps the identity rotation, which also avoids LookRotation
            // getting a zero vector.
            Quaternion rot = toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity;
            // Every spawn replaces _lastMob, so the *Last hooks always act on the most recent
            // spawn, not the first one.
            return _lastMob = UnityEngine.Object.Instantiate(prefabGo, p, rot);
        }

        /// <summary>Freezes a creature on the spot: clears its target and stops its AI.</summary>
        [TestHook("stt.freezeMob")]
        private static bool FreezeMob(GameObject mob)
        {
            MonsterAI ai = mob != null ? mob.GetComponent<MonsterAI>() : null;
            if (ai == null)
            {
                return false;
            }

            // The AI keeps facing and walking toward whoever it targets - leave it no target, then switch the AI off.
            TargetOf(ai) = null;
            // The AI is switched off after the target is cleared. HoldStill then zeroes the
            // leftover move input each time it runs for this character.
            ai.enabled = false;
            Character frozen = mob.GetComponent<Character>();
            if (frozen != null)
            {
                Frozen.Add(frozen);
            }

            // Reports whether the AI really stayed off. The hook returns true only after it has
            // disabled the AI.
            return !ai.enabled;
        }

        /// <summary>Damages the test player with a blunt hit from a creature; returns the player's health.</summary>
        [TestHook("stt.hitPlayer")]
        private static float HitPlayer(GameObject attacker, float damage)
        {
            Player player = Player.m_localPlayer;
            Character monster = attacker != null ? attacker.GetComponent<Character>() : null;
            // Damage goes through the normal Character.Damage path, so the player's resistances
            // and blocking rules still apply to the blunt value.
            player.Damage(Hit(monster, damage));
            ModLog.Info("CombatTestHooks: " + (monster != null ? monster.name : "?") + " hit the player for " + damage +
                        " - health " + player.GetHealth().ToString("F0"));
            return player.GetHealth();
        }

        /// <summary>Has a creature hit a troll with a blunt hit that always lands; returns the troll's health.</summary>
        [TestHook("stt.hitTroll")]
        private static float HitTroll(GameObject troll, GameObject attacker, float damage)
        {
            Character t = troll.GetComponent<Character>();
            Character a = attacker != null ? attacker.GetComponent<Character>() : null;
            // The troll is not null-checked. A missing troll or one with no Character throws, and
            // the test step fails.
            t.Damage(Hit(a, damage));
            ModLog.Info("CombatTestHooks: " + (a != null ? a.name : "?") + " hit " + TrollTaming.Tag(t) + " for " + damage +
                        " - health " + t.GetHealth().ToString("F0"));
            return t.GetHealth();
        }

        /// <summary>Aggros a spawned test creature on the test player - used when a chaser swing should find the player in range, where an unprovoked creature does not swing.</summary>
        [TestHook("stt.mobTargetsPlayer")]
        private static bool MobTargetsPlayer(GameObject mob)
        {
            MonsterAI ai = mob.GetComponent<MonsterAI>();
            if (ai == null)
            {
                return false;
            }

            // SetTarget may refuse or change the target under the game's own rules. The field
            // write below makes sure the player ends up as the target anyway.
            SetTarget(ai, Player.m_localPlayer);
            if (TargetOf(ai) != Player.m_localPlayer)
            {
                TargetOf(ai) = Player.m_localPlayer;
            }

            // Alert puts the creature into its alerted state, so it acts on the target instead of
            // idling.
            ai.Alert();
            return TargetOf(ai) == Player.m_localPlayer;
        }

        /// <summary>Points the look-override at a spawned creature or clears it; the test reads where the targeting lands.</summary>
        [TestHook("stt.aimAt")]
        private static bool AimAt(GameObject target)
        {
            TrollOrders.AimOverride = target;
            // Passing null clears the override, and the hook then returns false. True means an
            // override is now set.
            return TrollOrders.AimOverride != null;
        }

        /// <summary>Which creature a fighting troll is forced onto - empty = it is not forced.</summary>
        [TestHook("stt.forcedTargetOf")]
        private static string ForcedTargetOf(GameObject troll)
        {
            return TrollGuard.ForcedName(troll != null ? troll.GetComponent<Character>() : null);
        }

        /// <summary>The prefab name of a troll's current target - empty when it has none.</summary>
        [TestHook("stt.targetOf")]
        private static string Target(GameObject troll)
        {
            MonsterAI ai = troll.GetComponent<MonsterAI>();
            Character target = ai != null ? TargetOf(ai) : null;
            // Returns the prefab name, without the clone suffix, so tests can compare it against
            // prefab ids. The empty string means the troll has no target.
            return target != null ? Utils.GetPrefabName(target.gameObject) : "";
        }

        /// <summary>Aggros a test creature on the player and returns the troll's current target.</summary>
        [TestHook("stt.guardTargetOf")]
        private static string GuardTargetOf(GameObject mob, GameObject troll)
        {
            // The creature is aggroed first, so the troll's target is read after the threat to the
            // player exists in this same call.
            MobTargetsPlayer(mob);
            return Target(troll);
        }

        /// <summary>Poll the troll's guarding outcome for the last spawned test creature - keeps it aggroed each poll, like a creature that still wants the player.</summary>
        [TestHook("stt.guardKillLast")]
        private static string GuardKillLast(GameObject troll)
        {
            return GuardKill(_lastMob, troll);
        }

        /// <summary>Keeps the last spawned creature aggroed on the test player and reports whether it has been hurt - proves the troll is actually fighting.</summary>
        [TestHook("stt.lastMobHurt")]
        private static bool LastMobHurt(GameObject troll = null)
        {
            Character mob = _lastMob != null ? _lastMob.GetComponent<Character>() : null;
            if (mob == null || mob.IsDead())
            {
                // A creature that is missing or dead counts as hurt. The wait then ends instead of
                // polling something that can no longer take a hit.
                return true;
            }

            MobTargetsPlayer(_lastMob);
            if (troll != null)
            {
                LogSnapshot(troll, "waiting for the first hit");
            }

            // The 0.01 margin treats float noise at full health as unhurt. Only a real hit counts.
            return mob.GetHealth() < mob.GetMaxHealth() - 0.01f;
        }

        /// <summary>Dumps the state a guarding troll runs on, for the log - so a failed guarding run says WHY the chase is not finishing instead of only that it is not.</summary>
        private static void LogSnapshot(GameObject troll, string phase)
        {
            // Throttled to one snapshot every 2 seconds across all callers, because the hooks that
            // call it are polled in tight loops.
            if (Time.time < _nextSnapshotLog)
            {
                return;
            }

            _nextSnapshotLog = Time.time + 2f;
            Character t = troll != null ? troll.GetComponent<Character>() : null;
            Character mob = _lastMob != null ? _lastMob.GetComponent<Character>() : null;
            if (t == null)
            {
                ModLog.Info("CombatTestHooks: snapshot (" + phase + ") - the troll is gone");
                return;
            }

            string mobPart = "creature gone";
            if (mob != null)
            {
                Vector3 d = mob.transform.position - t.transform.position;
                d.y = 0f;
                mobPart = "creature " + d.magnitude.ToString("F1") + " m away, health " +
                          mob.GetHealth().ToString("F0") + " / " + mob.GetMaxHealth().ToString("F0") +
                          ", creature in no-hit zone " + TrollNoHit.InZone(mob.transform.position);
            }

            // Read from the GameObject after t's null check. A destroyed troll has already
            // returned above.
            TrollChase chase = troll.GetComponent<TrollChase>();
            ModLog.Info("CombatTestHooks: snapshot (" + phase + ") - " + TrollGuard.Describe(t) +
                        ", combat state " + CombatState(troll) + ", " + mobPart +
                        ", troll in no-hit zone " + TrollNoHit.InZone(t.transform.position) +
                        ", troll speed " + t.GetVelocity().magnitude.ToString("F1") + " m/s" +
                        (chase != null ? ", chase swings " + chase.Swings + ", last blocker '" + chase.LastBlocker + "'" : ", no chase"));
        }

        /// <summary>True once the troll has closed within `metres` of the last creature. Keeps the creature aggroed and dumps the state, so a failed approach says which brain blocked it.</summary>
        [TestHook("stt.trollNearLastMob")]
        private static bool TrollNearLastMob(GameObject troll, float metres)
        {
            Character mob = _lastMob != null ? _lastMob.GetComponent<Character>() : null;
            if (mob == null || mob.IsDead())
            {
                // A missing or dead creature counts as reached, so the test moves on to checking
                // the kill.
                return true;
            }

            // Only horizontal distance counts. A creature on a slope or a ledge still counts as
            // reached when it is close on the ground plane.
            Vector3 d = mob.transform.position - troll.transform.position;
            d.y = 0f;
            if (Time.time >= _nextNearLog)
            {
                _nextNearLog = Time.time + 1f;
                ModLog.Info("CombatTestHooks: the troll is " + d.magnitude.ToString("F1") + " m from the creature (wants " +
                            metres.ToString("F1") + " m), real speed " + troll.GetComponent<Character>().GetVelocity().magnitude.ToString("F1") + " m/s");
            }

            MobTargetsPlayer(_lastMob);
            LogSnapshot(troll, "approach");
            // The distance is taken before MobTargetsPlayer runs, so the result matches the
            // distance in the log line above.
            return d.magnitude <= metres;
        }

        /// <summary>
        /// Poll hook. It returns "dead" or "alive" and keeps the living creature aimed at the
        /// player on every poll.
        /// </summary>
        [TestHook("stt.guardKill")]
        private static string GuardKill(GameObject mob, GameObject troll)
        {
            Character m = mob != null ? mob.GetComponent<Character>() : null;
            if (m == null || m.IsDead())
            {
                return "dead";
            }

            MobTargetsPlayer(mob);                 // the creature keeps aiming at the player
            if (Time.time >= _nextKillLog && troll != null)      // diagnostic: why the guard does not finish - where the creature is, and what the guard thinks is in the way
            {
                _nextKillLog = Time.time + 2.0f;
                Vector3 d = mob.transform.position - troll.transform.position;
                d.y = 0f;
                MonsterAI trollAi = troll.GetComponent<MonsterAI>();
                Character trollTarget = trollAi != null ? TargetOf(trollAi) : null;
                TrollChase chase = troll.GetComponent<TrollChase>();
                ModLog.Info("CombatTestHooks: guard-kill - the " + Utils.GetPrefabName(mob) + " is " + d.magnitude.ToString("F1") + " m from the troll, no-hit zone " +
                                  TrollNoHit.InZone(troll.transform.position) + ", swings " + (chase != null ? chase.Swings.ToString() : "-") +
                                  ", last blocker '" + (chase != null ? chase.LastBlocker : "") + "', its target '" + (trollTarget != null ? Utils.GetPrefabName(trollTarget.gameObject) : "") +
                                  "', forced " + TrollGuard.HasForced(troll.GetComponent<Character>()) + ", farmer " + (troll.GetComponent<TrollFarmer>() != null) +
                                  ", combat " + CombatState(troll) + ", mob health " + m.GetHealth().ToString("F0"));
            }
            return "alive";
        }

        /// <summary>Which combat brain a troll is running right now: rage, slam, chase or none.</summary>
        [TestHook("stt.combatState")]
        private static string CombatState(GameObject troll)
        {
            // Checked in priority order: a troll that holds more than one brain reports rage
            // first, then slam.
            if (troll.GetComponent<TrollRage>() != null)
            {
                return "rage";
            }

            if (troll.GetComponent<TrollSlam>() != null)
            {
                return "slam";
            }

            return troll.GetComponent<TrollChase>() != null ? "chase" : "none";
        }

        /// <summary>Makes the troll equip its picked weapon and start an attack.</summary>
        [TestHook("stt.trySwing")]
        private static bool TrySwing(GameObject troll)
        {
            Humanoid human = troll.GetComponent<Humanoid>();
            // Horizontal is tried first and vertical second, so a troll with only a vertical
            // weapon can still swing.
            ItemDrop.ItemData melee = TrollWeapons.Pick(human, Attack.AttackType.Horizontal, false) ??
                                      TrollWeapons.Pick(human, Attack.AttackType.Vertical, false);
            if (melee != null && !human.IsItemEquiped(melee))
            {
                human.EquipItem(melee, false);
            }

            // With null as the target, StartAttack swings in the troll's current facing. The
            // result says whether the attack started.
            return human.StartAttack(null, false);
        }

        /// <summary>Sets a test troll's level and returns the level it reports.</summary>
        [TestHook("stt.setLevel")]
        private static int SetLevel(GameObject troll, int level)
        {
            Character character = troll.GetComponent<Character>();
            character.SetLevel(level);
            return character.GetLevel();
        }

        /// <summary>Whether a test troll breaks walls.</summary>
        [TestHook("stt.wallBreaker")]
        private static bool WallBreaker(GameObject troll)
        {
            return TrollWalls.Breaks(troll.GetComponent<Character>());
        }

        /// <summary>Queues a number of fake attack presses for the orders input, clamped to 0-5. 0 stops.</summary>
        [TestHook("stt.attackKeyPress")]
        private static int AttackKeyPress(int count)
        {
            // Clamped, so a test can never queue more than 5 presses or a negative count. For
            // example, 9 stores 5 and -2 stores 0.
            TrollOrders.FakePresses = Mathf.Clamp(count, 0, 5);
            return TrollOrders.FakePresses;
        }

        /// <summary>Keeps a frozen creature still: zeroes its move direction and stops it running.</summary>
        internal static void HoldStill(MonsterAI ai)
        {
            // This runs for every creature's AI, so the empty-set check returns early when no test
            // has frozen anything.
            if (Frozen.Count == 0 || ai == null)
            {
                return;
            }

            Character self = ai.GetComponent<Character>();
            if (self != null && Frozen.Contains(self))
            {
                self.SetMoveDir(Vector3.zero);
                self.SetRun(false);
            }
        }

        /// <summary>Releases every frozen creature - resets after a test so nothing is left frozen in the world.</summary>
        internal static int Unfreeze()
        {
            // Only forgets the frozen set, so HoldStill stops holding them. The AI that FreezeMob
            // disabled stays disabled.
            int n = Frozen.Count;
            Frozen.Clear();
            return n;
        }

        /// <summary>Disarms a tamed troll: removes its log items from the inventory.</summary>
        [TestHook("stt.disarm")]
        private static int Disarm(GameObject troll)
        {
            Humanoid t = troll.GetComponent<Humanoid>();
            Inventory inv = t.GetInventory();
            int removed = 0;
            // Iterates over a copy, because RemoveItem changes the inventory while the loop walks
            // it.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                // The match is a plain substring, so any item whose name contains "log" is
                // removed, not only logs.
                if (name.ToLowerInvariant().Contains("log"))
                {
                    // Unequipped before removal, so the troll is not left holding an item that is
                    // no longer in its inventory.
                    t.UnequipItem(item, false);
                    inv.RemoveItem(item);
                    removed++;
                }
            }

            // without a slap left, give the troll the one from its spawn kit
            bool hasSlap = false;
            foreach (ItemDrop.ItemData held in inv.GetAllItems())
            {
                if (held.m_shared.m_name.ToLowerInvariant().Contains("slap"))
                {
                    hasSlap = true;
                }
            }

            if (!hasSlap)
            {
                // The slap is looked for in default items, then random weapons, then random sets.
                // The first match wins, and only one is added.
                List<GameObject> kit = new List<GameObject>();
                if (t.m_defaultItems != null)
                {
                    kit.AddRange(t.m_defaultItems);
                }

                if (t.m_randomWeapon != null)
                {
                    kit.AddRange(t.m_randomWeapon);
                }

                if (t.m_randomSets != null)
                {
                    foreach (Humanoid.ItemSet set in t.m_randomSets)
                    {
                        if (set != null && set.m_items != null)
                        {
                            kit.AddRange(set.m_items);
                        }
                    }
                }

                foreach (GameObject prefab in kit)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null || !drop.m_itemData.m_shared.m_name.ToLowerInvariant().Contains("slap"))
                    {
                        continue;
                    }

                    inv.AddItem(prefab, 1);
                    hasSlap = true;
                    break;
                }
            }

            ModLog.Info("CombatTestHooks: " + TrollTaming.Tag(t) + " disarmed (" + removed + " log item(s) removed, " +
                              inv.GetAllItems().Count + " left, slap " + hasSlap + ")");
            return removed;
        }

        /// <summary>Strips EVERY item from a troll's inventory - including the default weapon it spawned with, which Disarm deliberately leaves.</summary>
        [TestHook("stt.stripWeapons")]
        private static int StripWeapons(GameObject troll)
        {
            Humanoid t = troll.GetComponent<Humanoid>();
            Inventory inv = t.GetInventory();
            // Counted before removal, so the return is the number of items taken, including
            // equipped ones.
            int removed = inv.GetAllItems().Count;
            t.UnequipAllItems();
            inv.RemoveAll();
            ModLog.Info("CombatTestHooks: " + TrollTaming.Tag(t) + " stripped of all " + removed + " item(s)");
            return removed;
        }

        /// <summary>The name of the weapon a troll would swing with - empty when it has none.</summary>
        [TestHook("stt.weaponOf")]
        private static string WeaponOf(GameObject troll)
        {
            Humanoid human = troll.GetComponent<Humanoid>();
            ItemDrop.ItemData weapon = TrollWeapons.Pick(human, Attack.AttackType.Horizontal, true) ?? TrollWeapons.Pick(human, Attack.AttackType.Vertical, true);
            return weapon != null ? weapon.m_shared.m_name : "";
        }

        /// <summary>Removes the tamed trolls a test made or that stand within ArenaClearMetres of the arena, before the test; other trolls are kept. Claims each troll first so the destroy reaches the server.</summary>
        [TestHook("stt.clearTrolls")]
        internal static int ClearTrolls()
        {
            int removed = 0;
            int kept = 0;
            // Iterates over a copy, because destroying characters changes the game's character
            // list.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c != null && c.IsTamed() && TrollTaming.IsTroll(c))
                {
                    ZNetView view = c.GetComponent<ZNetView>();
                    // Characters with no valid network view have no ZDO to check or destroy
                    // through the scene, so they are skipped and not counted.
                    if (view == null || !view.IsValid())
                    {
                        continue;
                    }

                    // a troll neither made by a test nor near the arena is not this test's leftover
                    if (!TestHooks.MadeByTest(view.GetZDO().m_uid) && !ArenaTestHooks.InArena(c.transform.position, ArenaClearMetres))
                    {
                        kept++;
                        continue;
                    }

                    // Ownership is claimed first. ZNetScene.Destroy only removes the ZDO when this
                    // client owns it, and otherwise the troll would come back.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                    removed++;
                }
            }

            ModLog.Info("CombatTestHooks: " + removed + " tamed troll(s) removed before the test (test-made or within " + ArenaClearMetres + " m of the arena), " + kept + " kept");
            return removed;
        }

        /// <summary>What the player's own targeting points at.</summary>
        [TestHook("stt.aimedAt")]
        private static string AimedAt()
        {
            return TrollOrders.Aimed(Player.m_localPlayer);
        }

        /// <summary>Puts the slippers from the player's inventory on or takes them off; returns whether they are worn.</summary>
        [TestHook("stt.slippers")]
        private static bool Slippers(bool on)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData slippers = null;
            ItemDrop.ItemData worn = null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Matched by drop prefab name, not display name. Items with no drop prefab are
                // never counted as slippers.
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != "STT_TrollSlippers")
                {
                    continue;
                }

                // The first match is kept to put on, while any equipped copy found is tracked
                // separately as the one being worn.
                if (slippers == null)
                {
                    slippers = item;
                }

                if (player.IsItemEquiped(item))
                {
                    worn = item;
                }
            }

            if (slippers == null)
            {
                throw new Exception("the player has no STT_TrollSlippers");
            }

            if (on && worn == null)
            {
                player.EquipItem(slippers, true);
                // Re-checked after equipping, so the hook reports what really happened if the
                // equip was refused.
                worn = player.IsItemEquiped(slippers) ? slippers : null;
            }

            if (!on && worn != null)
            {
                player.UnequipItem(worn, true);
                worn = player.IsItemEquiped(worn) ? worn : null;
            }

            ModLog.Info("CombatTestHooks: slippers " + (worn != null ? "on" : "off"));
            return worn != null;
        }

        /// <summary>Whether a troll has a farmer attached.</summary>
        [TestHook("stt.hasFarmer")]
        private static bool HasFarmer(GameObject troll)
        {
            return troll.GetComponent<TrollFarmer>() != null;
        }
    }
}
