using System;
using System.Collections.Generic;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Water.Infrastructure;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using UnityEngine;
using KydlCore.Common;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// The test hooks of the gap tests - ungated.
    /// </summary>
    internal static class GapTestHooks
    {
        /// <summary>
        /// The object hit by the last weapon hit test, or null before any; read by the last-hit
        /// probe, which treats a destroyed object as hurt.
        /// </summary>
        private static GameObject _lastHit;
        /// <summary>
        /// The health of that object just before the hit, rounded as the object-health probe
        /// reports it.
        /// </summary>
        private static int _lastHitFull;

        /// <summary>
        /// Troll-contact count of the proximity watch.
        /// </summary>
        [TestHook("stt.trollContacts")]
        private static int TrollContacts()
        {
            return TestProximityWatch.Contacts;
        }

        /// <summary>
        /// Remove every natural tree, log, bush and rock within a radius of a troll.
        /// </summary>
        [TestHook("stt.clearAroundTroll")]
        private static int ClearAroundTroll(GameObject troll, float radius)
        {
            int removed = 0;
            Vector3 center = troll.transform.position;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid())
                    continue;
                GameObject gameObject = view.gameObject;
                Vector3 offset = gameObject.transform.position - center;
                // Distances are measured flat, so objects on a slope above or below the troll
                // still count when inside the radius.
                offset.y = 0f;
                if (offset.magnitude > radius)
                    continue;
                if (!IsNatural(gameObject))
                    continue;
                // The local client takes ownership first, so that the networked destroy applies to
                // objects another peer may own.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(gameObject);
                removed++;
            }
            ModLog.Info($"GapTestHooks: {removed} tree(s) / log(s) / bush(es) / rock(s) removed within {radius.ToString("F0")} m of the troll");
            return removed;
        }

        /// <summary>
        /// Trees, logs and rocks always count; a plain Destructible counts only when it is neither
        /// a built Piece nor a Character, so player buildings and creatures are kept.
        /// </summary>
        internal static bool IsNatural(GameObject g)
        {
            return g.GetComponent<TreeBase>() != null
                || g.GetComponent<TreeLog>() != null
                || g.GetComponent<MineRock>() != null
                || g.GetComponent<MineRock5>() != null
                || (g.GetComponent<Destructible>() != null
                    && g.GetComponent<Piece>() == null
                    && g.GetComponent<Character>() == null);
        }

        /// <summary>
        /// Move the local player back along the z axis, out of the trolls' way.
        /// </summary>
        [TestHook("stt.observe")]
        private static string Observe(float back = 15f)
        {
            Player player = Player.m_localPlayer;
            Vector3 point = player.transform.position + new Vector3(0f, 0f, -back);
            // The point is lifted 0.2 m above the ground height so the player lands on the terrain
            // rather than inside it.
            point.y = ZoneSystem.instance.GetGroundHeight(point) + 0.2f;
            ArenaTestHooks.Place(player, point, Quaternion.identity);
            ModLog.Info($"GapTestHooks: the player watches from {point.ToString("F0")} ({back.ToString("F0")} m back, out of the trolls' way)");
            return point.ToString("F0");
        }

        /// <summary>
        /// Whether a troll has the farmer's home-marching flag set.
        /// </summary>
        [TestHook("stt.goingHome")]
        private static bool GoingHome(GameObject troll)
        {
            TrollFarmer farmer = troll.GetComponent<TrollFarmer>();
            return farmer != null && farmer.GoingHome;
        }

        /// <summary>
        /// The bad-spot count of the movement layer.
        /// </summary>
        [TestHook("stt.badSpots")]
        private static int BadSpots()
        {
            return TrollPath.BadSpotCount;
        }

        /// <summary>
        /// Spawn a wild troll a short walk from the player.
        /// </summary>
        [TestHook("stt.spawnWildTroll")]
        private static GameObject SpawnWildTroll(float dx, float dz)
        {
            Vector3 pos = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            // The troll is placed 0.3 m above the ground height so it does not spawn inside the
            // terrain.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
            GameObject troll = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), pos, Quaternion.identity);
            ZNetView netView = troll.GetComponent<ZNetView>();
            // Only a valid ZDO is marked as made by a test; the bed-area clear later removes tamed
            // trolls only when they carry this mark.
            if (netView != null && netView.IsValid())
            {
                TestHooks.MarkMade(netView.GetZDO().m_uid);
            }
            ModLog.Info($"GapTestHooks: wild troll spawned at {pos.ToString("F0")} ({new Vector2(dx, dz).magnitude.ToString("F1")} m from the player)");
            return troll;
        }

        /// <summary>
        /// Put a troll's remaining taming time near zero, as if vanilla were about to tame it.
        /// </summary>
        [TestHook("stt.tameSoon")]
        private static float TameSoon(GameObject troll, float seconds = 0.5f)
        {
            ZNetView netView = troll.GetComponent<ZNetView>();
            // Ownership is claimed before the write so that this client's value is the one that
            // counts.
            netView.ClaimOwnership();
            netView.GetZDO().Set(ZDOVars.s_tameTimeLeft, seconds);
            return netView.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, 0f);
        }

        /// <summary>
        /// Whether a troll is tamed.
        /// </summary>
        [TestHook("stt.isTamed")]
        private static bool IsTamed(GameObject troll)
        {
            Character character = troll != null ? troll.GetComponent<Character>() : null;
            return character != null && character.IsTamed();
        }

        /// <summary>
        /// Whether a troll has arrived at the player - "walking" while it still
        /// walks in, "arrived" within 6 m and not following anyone.
        /// </summary>
        [TestHook("stt.arrival")]
        private static string Arrival(GameObject troll)
        {
            if (troll.GetComponent<TrollArrival>() != null)
                return "walking";
            MonsterAI monsterAI = troll.GetComponent<MonsterAI>();
            float distance = Vector3.Distance(troll.transform.position, Player.m_localPlayer.transform.position);
            bool follows = monsterAI != null && monsterAI.GetFollowTarget() != null;
            // Both conditions are needed: a troll within 6 m that still follows someone reports as
            // not arrived, with its distance and follow state.
            return distance <= 6f && !follows ? "arrived" : $"not arrived ({distance.ToString("F1")} m, follows {follows})";
        }

        /// <summary>
        /// Remove every troll ZDO in a radius of the player's bed, keeping the
        /// tamed trolls that no test made.
        /// </summary>
        [TestHook("stt.clearTrollZdos")]
        private static int ClearTrollZdos(float radius)
        {
            Vector3 bed = Game.instance.GetPlayerProfile().GetCustomSpawnPoint();
            List<ZDO> zdos = new List<ZDO>();
            int next = 0;
            // The iterative call fills the list in batches and returns true only when the scan is
            // complete, so it loops until then.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Troll", zdos, ref next)) { }
            int removed = 0;
            int kept = 0;
            foreach (ZDO zdo in zdos)
            {
                Vector3 offset = zdo.GetPosition() - bed;
                offset.y = 0f;
                if (offset.magnitude > radius)
                    continue;
                // Tamed trolls are kept unless a test made them, so the player's own trolls
                // survive the clear.
                if (zdo.GetBool(ZDOVars.s_tamed, false) && !TestHooks.MadeByTest(zdo.m_uid))
                {
                    kept++;
                    continue;
                }
                // A troll with a loaded instance is destroyed through the scene; one outside the
                // loaded area has only its ZDO, which is taken over and destroyed directly.
                ZNetView instance = ZNetScene.instance.FindInstance(zdo);
                if (instance != null)
                {
                    instance.ClaimOwnership();
                    ZNetScene.instance.Destroy(instance.gameObject);
                }
                else
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                removed++;
            }
            ModLog.Info($"GapTestHooks: {removed} troll ZDO(s) within {radius.ToString("F0")} m of the bed removed, {kept} tamed troll(s) of the player kept");
            return removed;
        }

        /// <summary>
        /// The size of the troll population census.
        /// </summary>
        [TestHook("stt.censusCount")]
        private static int CensusCount()
        {
            return TrollCensus.Count;
        }

        /// <summary>
        /// Force the census-controlled spawn decision on the zone's spawn list and
        /// report the outcome - the boosted max, or why the zone stays vanilla.
        /// </summary>
        [TestHook("stt.spawnBoostDecision")]
        private static string SpawnBoostDecision()
        {
            Player player = Player.m_localPlayer;
            SpawnSystem zone = null;
            float best = float.MaxValue;
            // The spawn system nearest the player stands for the zone whose decision is forced.
            foreach (SpawnSystem candidate in UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None))
            {
                float distance = Vector3.Distance(candidate.transform.position, player.transform.position);
                if (distance < best)
                {
                    best = distance;
                    zone = candidate;
                }
            }
            if (zone == null)
                return "no spawn system loaded";
            List<SpawnSystem.SpawnData> spawners = new List<SpawnSystem.SpawnData>();
            foreach (SpawnSystemList list in zone.m_spawnLists)
            {
                spawners.AddRange(list.m_spawners);
            }
            SpawnSystem.SpawnData entry = spawners.Find(delegate (SpawnSystem.SpawnData s) { return s != null && s.m_enabled && s.m_prefab != null && s.m_prefab.name == "Troll"; });
            if (entry == null)
                return "no troll entry";
            float vanillaChance = entry.m_spawnChance;
            int vanillaMax = entry.m_maxSpawned;
            string outcome;
            try
            {
                // The prefix may change the troll entry's chance and max in place; the finalizer
                // must run even on an exception so the game values are put back.
                TrollSpawnBoost.SpawnList.Prefix(zone, spawners, false);
                // A chance forced to zero from a positive vanilla chance means the census holds
                // the zone full.
                if (entry.m_spawnChance <= 0f && vanillaChance > 0f)
                {
                    outcome = $"full (census {TrollCensus.Count})";
                }
                else
                {
                    outcome = entry.m_maxSpawned == vanillaMax && Mathf.Approximately(entry.m_spawnChance, vanillaChance)
                        ? "vanilla"
                        : $"boosted max {entry.m_maxSpawned} (census {TrollCensus.Count})";
                }
            }
            finally
            {
                TrollSpawnBoost.SpawnList.Finalizer();
            }
            // Restoration is checked after the finalizer; a mismatch is appended to the outcome so
            // a test sees values left changed.
            bool restored = Mathf.Approximately(entry.m_spawnChance, vanillaChance) && entry.m_maxSpawned == vanillaMax;
            ModLog.Info($"GapTestHooks: spawn decision of the zone at {zone.transform.position.ToString("F0")} - {outcome}, living tamed trolls {TrollRegistry.LivingCount()}, game values restored {restored}");
            return restored ? outcome : $"{outcome} - NOT RESTORED";
        }

        /// <summary>
        /// Whether the troll costume's set bonus is active on the player.
        /// </summary>
        [TestHook("stt.setActive")]
        private static bool SetActive()
        {
            Player player = Player.m_localPlayer;
            // A hash of zero means no set effect is registered, so the bonus counts as inactive
            // without asking the status manager.
            return CostumeItems.SetEffectHash != 0 && player.GetSEMan().HaveStatusEffect(CostumeItems.SetEffectHash);
        }

        /// <summary>
        /// The hub troll's run speed as the game's tamed factor, in per mille.
        /// </summary>
        [TestHook("stt.hubSpeedPermille")]
        private static int HubSpeedPermille(GameObject troll)
        {
            // The factor is scaled to per mille and rounded, so 0.75 comes out as 750.
            return Mathf.RoundToInt(HubSpeed.Factor(troll.GetComponent<Character>(), ModSettings.TamedSpeedFactor.Value) * 1000f);
        }

        /// <summary>
        /// A troll's actual run speed and the prefab's, in per mille.
        /// </summary>
        [TestHook("stt.runSpeedPermille")]
        private static int RunSpeedPermille(GameObject troll)
        {
            Character c = troll.GetComponent<Character>();
            Character prefab = ZNetScene.instance.GetPrefab("Troll").GetComponent<Character>();
            // Example: a run speed of 6 against a prefab run speed of 8 gives 750 per mille.
            int permille = Mathf.RoundToInt(c.m_runSpeed / prefab.m_runSpeed * 1000f);
            ModLog.Info($"GapTestHooks: run speed {c.m_runSpeed.ToString("F2")} m/s (prefab {prefab.m_runSpeed.ToString("F2")}) = {permille} per mille");
            return permille;
        }

        /// <summary>
        /// The largest number of farmer trolls targeting the same object.
        /// </summary>
        [TestHook("stt.farmersOnOneSource")]
        private static int FarmersOnOneSource()
        {
            Dictionary<GameObject, int> onTarget = new Dictionary<GameObject, int>();
            foreach (TrollFarmer farmer in UnityEngine.Object.FindObjectsByType<TrollFarmer>(FindObjectsSortMode.None))
            {
                GameObject target = farmer != null ? farmer.Target : null;
                if (target == null)
                    continue;
                onTarget[target] = onTarget.TryGetValue(target, out int count) ? count + 1 : 1;
            }
            int max = 0;
            foreach (KeyValuePair<GameObject, int> entry in onTarget)
            {
                if (entry.Value > max)
                {
                    max = entry.Value;
                    // The location is stored only for a true pile-up of two or more trolls on one
                    // source.
                    if (max > 1)
                        _maxWhere = $"{entry.Key.name} at {entry.Key.transform.position.ToString("F0")}";
                }
            }
            // The running maximum only grows, so a watch keeps the worst moment seen.
            if (max > _maxOnOne)
            {
                _maxOnOne = max;
                if (max > 1)
                    ModLog.Info($"GapTestHooks: {max} trolls work on the same source {_maxWhere}");
            }
            return max;
        }

        /// <summary>
        /// -1 marks that no watch has run yet; a watch resets it to -1 when it starts.
        /// </summary>
        private static int _maxOnOne = -1;
        /// <summary>
        /// Below zero while no watch runs; set to the start time by the first watch call.
        /// </summary>
        private static float _watchStart = -1f;
        private static string _maxWhere = "";

        /// <summary>
        /// Sample the on-source count over several seconds.
        /// </summary>
        [TestHook("stt.watchFarmers")]
        private static bool WatchFarmers(float seconds)
        {
            // Call the watch every frame until it returns true; the first call starts the clock
            // and clears the old maximum.
            if (_watchStart < 0f)
            {
                _watchStart = Time.time;
                _maxOnOne = -1;
            }
            FarmersOnOneSource();
            if (Time.time - _watchStart < seconds)
                return false;
            _watchStart = -1f;
            return true;
        }

        /// <summary>
        /// The on-source maximum of the watch, -1 before any watch.
        /// </summary>
        [TestHook("stt.farmersOnOneSourceMax")]
        private static int FarmersOnOneSourceMax()
        {
            return _maxOnOne;
        }

        /// <summary>
        /// Move the local player to open water, at least the given depth
        /// below the surface and with the given radius of equally deep ground around it.
        /// </summary>
        [TestHook("stt.toWater")]
        private static string ToWater(float depth, float around, float maxMetres)
        {
            Player player = Player.m_localPlayer;
            WorldGenerator generator = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 near = player.transform.position;
            for (float radius = 50f; radius <= maxMetres; radius += 25f)
            {
                // About one sample every 25 m of circumference, at least 8; a 100 m ring gives 25
                // samples.
                int steps = Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * radius / 25f));
                for (int i = 0; i < steps; i++)
                {
                    float angle = i * Mathf.PI * 2f / steps;
                    Vector3 point = near + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    if (!Deep(generator, point, water, depth))
                        continue;
                    // The spot must also be deep at the four points the given distance east, west,
                    // north and south, so the player ends up in open water and not at a narrow
                    // inlet.
                    if (!Deep(generator, point + Vector3.right * around, water, depth)
                        || !Deep(generator, point - Vector3.right * around, water, depth)
                        || !Deep(generator, point + Vector3.forward * around, water, depth)
                        || !Deep(generator, point - Vector3.forward * around, water, depth))
                        continue;
                    // The player is placed 0.5 m above the water level, at the surface.
                    point.y = water + 0.5f;
                    player.TeleportTo(point, Quaternion.identity, true);
                    string result = $"open water {radius.ToString("F0")} m away at {point.ToString("F0")}, ground {(generator.GetHeight(point.x, point.z) - water).ToString("F1")} m under the surface";
                    ModLog.Info($"GapTestHooks: {result}");
                    return result;
                }
            }
            // Reached only when no ring up to the maximum distance has a spot that is deep enough.
            throw new Exception($"no water {depth} m deep within {maxMetres} m");
        }

        private static bool Deep(WorldGenerator generator, Vector3 q, float water, float depth)
        {
            // Deep means the generated terrain lies more than the given depth below the water
            // level.
            return generator.GetHeight(q.x, q.z) < water - depth;
        }

        /// <summary>
        /// A wild troll standing in the water near the player.
        /// </summary>
        [TestHook("stt.spawnTrollInWater")]
        private static GameObject SpawnTrollInWater(float dx, float dz)
        {
            Vector3 point = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            // One metre under the water level, so the troll stands in the water.
            point.y = ZoneSystem.instance.m_waterLevel - 1f;
            return TestHooks.SpawnTrollAt(point);
        }

        /// <summary>
        /// The troll's distance to the player and whether it swims.
        /// </summary>
        [TestHook("stt.waterRing")]
        private static string WaterRing(GameObject troll)
        {
            Character character = troll.GetComponent<Character>();
            Vector3 offset = troll.transform.position - Player.m_localPlayer.transform.position;
            offset.y = 0f;
            return $"{offset.magnitude.ToString("F1")} m, keeps {TrollWaterKeep.Keeps(character)}, swimming {character.IsSwimming()}";
        }

        /// <summary>
        /// Whether the troll keeps water and holds the configured ring.
        /// </summary>
        [TestHook("stt.holdsWaterRing")]
        private static bool HoldsWaterRing(GameObject troll, float tolerance)
        {
            Character character = troll.GetComponent<Character>();
            Vector3 offset = troll.transform.position - Player.m_localPlayer.transform.position;
            offset.y = 0f;
            return TrollWaterKeep.Keeps(character) && Mathf.Abs(offset.magnitude - ModSettings.WaterKeepDistance.Value) <= tolerance;
        }

        /// <summary>
        /// A Karve at the water surface near the player.
        /// </summary>
        [TestHook("stt.spawnShip")]
        private static GameObject SpawnShip(float dx, float dz)
        {
            Vector3 point = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            point.y = ZoneSystem.instance.m_waterLevel;
            GameObject ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), point, Quaternion.identity);
            ModLog.Info($"GapTestHooks: Karve spawned at {point.ToString("F0")}");
            return ship;
        }

        /// <summary>
        /// Hit a ship with a troll as the attacker, or with nobody,
        /// and report the resulting hull health.
        /// </summary>
        [TestHook("stt.hitShip")]
        private static int HitShip(GameObject ship, GameObject troll = null)
        {
            WearNTear wearNTear = ship.GetComponentInChildren<WearNTear>();
            HitData hit = new HitData();
            // A fixed 300 blunt damage from straight above; the attacker is left unset when no
            // troll is given.
            hit.m_damage.m_blunt = 300f;
            hit.m_point = wearNTear.transform.position;
            hit.m_dir = Vector3.down;
            if (troll != null)
                hit.SetAttacker(troll.GetComponent<Character>());
            wearNTear.Damage(hit);
            int health = ShipHealth(ship);
            ModLog.Info($"GapTestHooks: ship hit by {(troll != null ? "a tamed troll" : "nobody")} - health {health} per mille");
            return health;
        }

        /// <summary>
        /// The ship hull health in per mille of the maximum.
        /// </summary>
        [TestHook("stt.shipHealth")]
        private static int ShipHealth(GameObject ship)
        {
            WearNTear wearNTear = ship.GetComponentInChildren<WearNTear>();
            return Mathf.RoundToInt(wearNTear.GetHealthPercentage() * 1000f);
        }

        /// <summary>
        /// Defect 9 probe: spawn an arbitrary prefab near the player - a standing post, a beehive.
        /// </summary>
        [TestHook("stt.spawnPrefab")]
        private static GameObject SpawnPrefab(string prefab, float dx, float dz)
        {
            Vector3 point = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            point.y = ZoneSystem.instance.GetGroundHeight(point);
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null)
                throw new Exception($"no prefab {prefab}");
            GameObject result = UnityEngine.Object.Instantiate(p, point, Quaternion.identity);
            ModLog.Info($"GapTestHooks: {prefab} spawned at {point.ToString("F0")}");
            return result;
        }

        /// <summary>
        /// Hit a target with the player's equipped weapon, with the player as
        /// the attacker, and report the resulting tool tier.
        /// </summary>
        [TestHook("stt.hitWithWeapon")]
        private static string HitWithWeapon(GameObject target)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            HitData hit = new HitData();
            hit.m_damage = weapon.GetDamage();
            // The weapon's tier is copied into the hit, and its value before the damage call is
            // kept so the report shows any change made during the hit.
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_point = target.transform.position + Vector3.up;
            hit.m_dir = (target.transform.position - player.transform.position).normalized;
            hit.SetAttacker(player);
            short typeBefore = hit.m_toolTier;
            IDestructible destructible = target.GetComponent<IDestructible>();
            if (destructible == null)
                throw new Exception($"{target.name} cannot be damaged");
            _lastHit = target;
            // The health is read before the damage call, for the later comparison.
            _lastHitFull = ObjectHealth(target);
            destructible.Damage(hit);
            string result = $"tool tier {typeBefore} -> {hit.m_toolTier} ({(weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : weapon.m_shared.m_name)})";
            ModLog.Info($"GapTestHooks: hit {target.name} - {result}");
            return result;
        }

        /// <summary>
        /// Whether the object hit by the last hit test has taken damage.
        /// </summary>
        [TestHook("stt.lastHitHurt")]
        private static bool LastHitHurt()
        {
            if (_lastHit == null)
            {
                ModLog.Info("GapTestHooks: the object hit last is gone (destroyed by the hit)");
                // A destroyed object counts as hurt.
                return true;
            }
            int health = ObjectHealth(_lastHit);
            ModLog.Info($"GapTestHooks: {_lastHit.name} health {_lastHitFull} before the hit, {health} now");
            return health < _lastHitFull;
        }

        /// <summary>
        /// Whether a target has lost health; true when it is gone.
        /// </summary>
        [TestHook("stt.objectHurt")]
        private static bool ObjectHurt(GameObject target)
        {
            if (target == null)
                return true;
            TreeBase tree = target.GetComponent<TreeBase>();
            Destructible d = target.GetComponent<Destructible>();
            // The full health comes from the tree or destructible component, or 0 when it has
            // neither, so such an object never reads as hurt.
            float full = tree != null ? tree.m_health : d != null ? d.m_health : 0f;
            return ObjectHealth(target) < Mathf.RoundToInt(full);
        }

        /// <summary>
        /// Takes off and removes the troll costume from the local player, so that costume pieces
        /// left equipped by one probe do not dirty the next probe's reading.
        /// </summary>
        [TestHook("stt.takeOffCostume")]
        internal static int TakeOffCostume()
        {
            Player player = Player.m_localPlayer;
            int removed = 0;
            // A copy of the item list is iterated, because items are removed from the inventory
            // inside the loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems()))
            {
                string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                if (name != "STT_CostumeHelmet" && name != "STT_CostumeChest" && name != "STT_CostumeLegs")
                    continue;
                // An equipped piece is unequipped before removal, so its effect does not stay on
                // the player.
                if (player.IsItemEquiped(item))
                    player.UnequipItem(item, false);
                player.GetInventory().RemoveItem(item);
                removed++;
            }
            if (removed > 0)
                ModLog.Info($"GapTestHooks: {removed} costume piece(s) taken off and removed");
            return removed;
        }

        /// <summary>
        /// A target's current health.
        /// </summary>
        [TestHook("stt.objectHealth")]
        private static int ObjectHealth(GameObject target)
        {
            ZNetView net = target.GetComponent<ZNetView>();
            TreeBase tree = target.GetComponent<TreeBase>();
            Destructible d = target.GetComponent<Destructible>();
            float full = tree != null ? tree.m_health : d != null ? d.m_health : 0f;
            // The stored health falls back to the full value, so an object never hit reports full
            // health.
            float health = net != null && net.IsValid() ? net.GetZDO().GetFloat(ZDOVars.s_health, full) : full;
            return Mathf.RoundToInt(health);
        }
    }
}
