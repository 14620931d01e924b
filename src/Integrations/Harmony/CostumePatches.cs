/*
 * Hooks game methods through Harmony. CostumeBodyPatch holds its own logic: after each equipment
 * visual update it hides or restores the wearer's body depending on whether all three costume
 * pieces are worn. Each other class only forwards its prefix, postfix or finalizer arguments
 * unchanged to a feature class. Several targets are patched by more than one class, such as
 * WearNTear.Damage, Container.Save, Tameable.OnDeath, Character.ApplyDamage and
 * MonsterAI.UpdateAI, so their patches run together in Harmony's priority order around one
 * original.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Costume.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Integrations.Harmony
{
    /// <summary>
    /// When helmet, chest and legs are all costume pieces, the wearer's own body model is
    /// switched off and bare feet are added; once the costume is incomplete, the body shows
    /// again and the animator gets its previous culling mode back.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class CostumeBodyPatch
    {
        /// <summary>
        /// Field refs read the private item hashes VisEquipment keeps for the current helmet, chest
        /// and leg items, without reflection on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> Helmet =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> Chest =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> Legs =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");

        /// <summary>Equipment whose body is hidden, with the animator's previous culling mode.</summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, object>
            Hidden = new System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, object>();

        /// <summary>
        /// Stable hashes of the costume item names, compared by value against the hashes read
        /// through Helmet, Chest and Legs. The costume counts as worn only when all three match.
        /// </summary>
        private static readonly int H = StringExtensionMethods.GetStableHashCode("STT_CostumeHelmet");
        private static readonly int C = StringExtensionMethods.GetStableHashCode("STT_CostumeChest");
        private static readonly int L = StringExtensionMethods.GetStableHashCode("STT_CostumeLegs");

        /// <summary>
        /// Runs after every UpdateEquipmentVisuals call, so each step checks the current state
        /// before writing and can repeat harmlessly. Whether the body is hidden is tracked only by
        /// an entry in Hidden. The weak table does not keep a VisEquipment alive, and its entry
        /// goes away with it.
        /// </summary>
        private static void Postfix(VisEquipment __instance)
        {
            SkinnedMeshRenderer body = __instance.m_bodyModel;
            // Without a body model there is nothing to hide or restore. Any existing Hidden entry
            // is left as it is until a later call finds the body.
            if (body == null)
            {
                return;
            }

            // If the setting is off, full is false, and a hidden body is shown again on the next
            // visual update.
            bool full = Configuration.ModSettings.On
                && Helmet(__instance) == H && Chest(__instance) == C && Legs(__instance) == L;

            object culling;
            // wasHidden tells a change of state apart from a repeat. For example, the first full
            // update adds the entry, later full updates only re-check the flags, and the first
            // incomplete update takes the else branch once.
            bool wasHidden = Hidden.TryGetValue(__instance, out culling);
            // While the body is hidden, the animator keeps animating even off-screen.
            Animator animator = __instance.GetComponentInChildren<Animator>();

            // Rendering is suppressed with forceRenderingOff, not by disabling the renderer. The
            // renderer is even re-enabled here if something had turned it off.
            if (full)
            {
                if (!body.forceRenderingOff)
                {
                    body.forceRenderingOff = true;
                }
                if (!body.enabled)
                {
                    body.enabled = true;
                }
                // The component check keeps each GameObject to one CostumeBareFeet, even though
                // this branch runs on every update while the costume is complete.
                if (__instance.GetComponent<CostumeBareFeet>() == null)
                {
                    __instance.gameObject.AddComponent<CostumeBareFeet>();
                }

                // The animator's culling mode is recorded only on the change into the full
                // costume. If it were recorded on every update, the second call would store
                // AlwaysAnimate, and the restore would bring back AlwaysAnimate instead of the
                // original mode.
                if (!wasHidden)
                {
                    // The table needs a value even when no animator is found, so a plain object
                    // marks the entry. The restore below skips it because it is not an
                    // AnimatorCullingMode.
                    Hidden.Add(__instance, animator != null ? (object)animator.cullingMode : new object());
                    if (animator != null)
                    {
                        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    }
                    // Logged once per change into the hidden state, because repeat updates skip
                    // this block.
                    ModLog.Verbose("CostumeBodyPatch: " + __instance.name
                        + " wears the whole costume - own body hidden, animator "
                        + (animator != null ? "always animates" : "not found")); // once per change
                }
            }
            else if (wasHidden)
            {
                // The entry is removed first, so the next complete costume counts as a new change
                // and records the culling mode afresh.
                Hidden.Remove(__instance);
                body.forceRenderingOff = false;
                // The animator is looked up again on each call. If the stored value was the
                // placeholder, no mode is restored even if an animator exists now.
                if (animator != null && culling is AnimatorCullingMode)
                {
                    animator.cullingMode = (AnimatorCullingMode)culling;
                }
                ModLog.Verbose("CostumeBodyPatch: " + __instance.name
                    + " costume incomplete - own body shown again, animator culling "
                    + (animator != null ? animator.cullingMode.ToString() : "-"));
            }
        }
    }

    /// <summary>
    /// With no target in the attribute, Harmony calls TargetMethods for the methods to patch and
    /// applies the same prefix to each. __instance is typed as object because those methods may
    /// belong to different classes.
    /// </summary>
    [HarmonyPatch]
    internal static class ClubBreaksHook
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Features.Costume.Infrastructure.ClubBreaks.TargetMethods();
        }

        private static void Prefix(object __instance, HitData hit)
        {
            Features.Costume.Infrastructure.ClubBreaks.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    internal static class RecipeUnlockPatchHook
    {
        /// <summary>
        /// Taking __result by ref lets the feature override whether the player counts as having the
        /// recipe's requirements.
        /// </summary>
        private static void Postfix(Player __instance, Recipe piece, bool discover, ref bool __result)
        {
            Features.Costume.Infrastructure.RecipeUnlockPatch.Postfix(__instance, piece, discover, ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    internal static class SetCarryPatchHook
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            Features.Costume.Infrastructure.SetCarryPatch.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(SE_Stats), "GetTooltipString")]
    internal static class SetTooltipPatchHook
    {
        private static void Postfix(SE_Stats __instance, ref string __result)
        {
            Features.Costume.Infrastructure.SetTooltipPatch.Postfix(__instance, ref __result);
        }
    }

    /// <summary>
    /// Harmony patches each method returned by TargetMethods. Prefix and Finalizer wrap every call
    /// of those methods.
    /// </summary>
    [HarmonyPatch]
    internal static class SlipperSetSecretPatchHook
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Features.Costume.Infrastructure.SlipperSetSecretPatch.TargetMethods();
        }

        /// <summary>
        /// The value the prefix writes to __state is handed by Harmony to this patch's Finalizer
        /// for the same call.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData item, out StatusEffect __state)
        {
            Features.Costume.Infrastructure.SlipperSetSecretPatch.Prefix(item, out __state);
        }

        /// <summary>
        /// Finalizers run after the original even when it throws, so this call also happens on the
        /// exception path.
        /// </summary>
        private static void Finalizer(ItemDrop.ItemData item, StatusEffect __state)
        {
            Features.Costume.Infrastructure.SlipperSetSecretPatch.Finalizer(item, __state);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class CostumeUnlock_Equip
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            Features.Costume.Infrastructure.CostumeUnlock.Equip.Postfix(__instance, item, __result);
        }
    }

    /// <summary>
    /// The extra argument types select the HaveRequirements overload that takes a Piece and a
    /// RequirementMode.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
    internal static class HubPlacement_Visible
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            Features.Hubs.Infrastructure.HubPlacement.Visible.Postfix(__instance, piece, mode, ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class HubPlacement_Place
    {
        /// <summary>
        /// A bool prefix returning false makes Harmony skip the original PlacePiece.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, Vector3 pos)
        {
            return Features.Hubs.Infrastructure.HubPlacement.Place.Prefix(__instance, piece, pos);
        }
    }

    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class TrollMessages_Command
    {
        /// <summary>
        /// TrollMessages wraps three Tameable methods the same way: a prefix before the call and a
        /// finalizer after it, including when the call throws.
        /// </summary>
        private static void Prefix(Tameable __instance)
        {
            Presentation.Notifications.TrollMessages.Command.Prefix(__instance);
        }

        private static void Finalizer(Tameable __instance)
        {
            Presentation.Notifications.TrollMessages.Command.Finalizer(__instance);
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class TrollMessages_Interact
    {
        private static void Prefix(Tameable __instance)
        {
            Presentation.Notifications.TrollMessages.Interact.Prefix(__instance);
        }

        private static void Finalizer(Tameable __instance)
        {
            Presentation.Notifications.TrollMessages.Interact.Finalizer(__instance);
        }
    }

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TrollMessages_Tame
    {
        private static void Prefix(Tameable __instance)
        {
            Presentation.Notifications.TrollMessages.Tame.Prefix(__instance);
        }

        private static void Finalizer(Tameable __instance)
        {
            Presentation.Notifications.TrollMessages.Tame.Finalizer(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "Message")]
    internal static class TrollMessages_ToLeft
    {
        /// <summary>
        /// type and msg are taken by ref, so the prefix can change the message before the original
        /// sees it. Returning false skips the original Message call.
        /// </summary>
        private static bool Prefix(ref MessageHud.MessageType type, ref string msg)
        {
            return Presentation.Notifications.TrollMessages.ToLeft.Prefix(ref type, ref msg);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetUtilityEquipped")]
    internal static class SlipperVisualPatchHook
    {
        private static void Postfix(VisEquipment __instance, int hash)
        {
            Features.Slippers.Infrastructure.SlipperVisualPatch.Postfix(__instance, hash);
        }
    }

    [HarmonyPatch(typeof(Player), "GetBodyArmor")]
    internal static class SlipperStatsPatch_BodyArmor
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            Features.Slippers.Infrastructure.SlipperStatsPatch.BodyArmor.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
    internal static class SlipperStatsPatch_ArmorDamageMods
    {
        private static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
        {
            Features.Slippers.Infrastructure.SlipperStatsPatch.ArmorDamageMods.Postfix(__instance, ref mods);
        }
    }

    /// <summary>
    /// The listed parameter types pick one GetTooltip overload. The postfix binds only item,
    /// qualityLevel and worldLevel by name and leaves the other parameters out.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData),
        typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class SlipperStatsPatch_Tooltip
    {
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel,
            ref string __result)
        {
            Features.Slippers.Infrastructure.SlipperStatsPatch.Tooltip.Postfix(item, qualityLevel, worldLevel,
                ref __result);
        }
    }

    [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
    internal static class SlipperUpgradeCostPatch_GetAmount
    {
        /// <summary>
        /// __result is the amount the requirement asks for at qualityLevel. The postfix may replace
        /// it.
        /// </summary>
        private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            Features.Slippers.Infrastructure.SlipperUpgradeCostPatch.GetAmount.Postfix(__instance, qualityLevel,
                ref __result);
        }
    }

    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class TreeDamageLog_Patch
    {
        private static void Prefix(TreeBase __instance, HitData hit)
        {
            Testing.TestHooks.TreeDamageLog.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class CombatTestHooks_HoldStill
    {
        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on UpdateAI, including after
        /// anything else that ran on the same AI step.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MonsterAI __instance)
        {
            Testing.TestHooks.CombatTestHooks.HoldStill(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class RecoveryTestHooks_CountWallHits
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            Testing.TestHooks.RecoveryTestHooks.CountWallHits.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Tameable), "OnDeath")]
    internal static class BackpackDeathHook
    {
        private static void Prefix(Tameable __instance)
        {
            Features.Trolls.Backpack.Infrastructure.BackpackDeath.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class BackpackStore_LoadPatch
    {
        /// <summary>
        /// When this returns false, Load is skipped and the caller gets the __result the prefix
        /// set.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            return Features.Trolls.Backpack.Infrastructure.BackpackStore.LoadPatch.Prefix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class BackpackStore_SavePatch
    {
        private static bool Prefix(Container __instance)
        {
            return Features.Trolls.Backpack.Infrastructure.BackpackStore.SavePatch.Prefix(__instance);
        }
    }

    /// <summary>
    /// A second class on Container.Save adds a postfix next to BackpackStore's prefix. Harmony runs
    /// postfixes even when a prefix skipped the original.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class TrollDepot_EmptyCheck
    {
        private static void Postfix(Container __instance)
        {
            Features.Trolls.Backpack.Infrastructure.TrollDepot.EmptyCheck.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "SetInUse")]
    internal static class TrollDepot_CloseCheck
    {
        private static void Postfix(Container __instance, bool inUse)
        {
            Features.Trolls.Backpack.Infrastructure.TrollDepot.CloseCheck.Postfix(__instance, inUse);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class TrollDepot_ChestFlags
    {
        /// <summary>
        /// Runs after each WearNTear Awake, once the component has initialised itself.
        /// </summary>
        private static void Postfix(WearNTear __instance)
        {
            Features.Trolls.Backpack.Infrastructure.TrollDepot.ChestFlags.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class PlayerPieceGuard_GuardDamage
    {
        /// <summary>
        /// One of three prefixes on WearNTear.Damage. Returning false skips the original damage.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return Features.Trolls.Combat.Infrastructure.PlayerPieceGuard.GuardDamage.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class TrollDefend_PlayerHit
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            Features.Trolls.Combat.Infrastructure.TrollDefend.PlayerHit.Postfix(__instance, hit);
        }
    }

    [HarmonyPatch]
    internal static class TrollFarmHitsHook
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Features.Trolls.Combat.Infrastructure.TrollFarmHits.TargetMethods();
        }

        /// <summary>
        /// Same pattern as ClubBreaksHook: one prefix over every method that
        /// TrollFarmHits.TargetMethods returns.
        /// </summary>
        private static void Prefix(object __instance, HitData hit)
        {
            Features.Trolls.Combat.Infrastructure.TrollFarmHits.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class TrollNoHit_NoSwing
    {
        /// <summary>
        /// If StartAttack is skipped, __result is the value the caller receives.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            return Features.Trolls.Combat.Infrastructure.TrollNoHit.NoSwing.Prefix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class TrollWalls_WallHit
    {
        /// <summary>
        /// This void prefix cannot cancel the damage; it only runs before it.
        /// </summary>
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            Features.Trolls.Combat.Infrastructure.TrollWalls.WallHit.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class TrollFarming_Steer
    {
        /// <summary>
        /// UpdateAI returns bool, so a skipping prefix must also set __result for the caller. A
        /// prefix that returns true leaves the original to run.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            return Features.Trolls.Farming.Infrastructure.TrollFarming.Steer.Prefix(__instance, dt, ref __result);
        }
    }

    [HarmonyPatch(typeof(Game), "Logout")]
    internal static class TrollHome_Logout
    {
        /// <summary>
        /// Logout's parameters are not needed, so the prefix takes none.
        /// </summary>
        private static void Prefix()
        {
            Features.Trolls.Home.Infrastructure.TrollHome.Logout.Prefix();
        }
    }

    [HarmonyPatch(typeof(Tameable), "OnDeath")]
    internal static class TrollRegistry_Death
    {
        /// <summary>
        /// OnDeath also has BackpackDeathHook's prefix. That prefix runs before the original, and
        /// this postfix runs after it.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            Features.Trolls.Registry.Infrastructure.TrollRegistry.Death.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class TamedTrollSpeed_SwimUpdate
    {
        /// <summary>
        /// Runs before every UpdateSwimming call on any Character. Any filtering to tamed trolls is
        /// left to the feature.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            Features.Trolls.Taming.Infrastructure.TamedTrollSpeed.SwimUpdate.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class TamedTrollSpeed_Free
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            Features.Trolls.Taming.Infrastructure.TamedTrollSpeed.Free.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class TamedTrollSpeed_AttackClip
    {
        /// <summary>
        /// speedScale is the argument the original Speed call received.
        /// </summary>
        private static void Postfix(CharacterAnimEvent __instance, float speedScale)
        {
            Features.Trolls.Taming.Infrastructure.TamedTrollSpeed.AttackClip.Postfix(__instance, speedScale);
        }
    }

    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    internal static class TamedTrollStats_MaxHealthBase
    {
        /// <summary>
        /// __result is the base max health the original computed. The postfix may replace it.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            Features.Trolls.Taming.Infrastructure.TamedTrollStats.MaxHealthBase.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateHeatDamage")]
    internal static class TamedTrollStats_NoLava
    {
        /// <summary>
        /// Returning false skips UpdateHeatDamage for that call.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return Features.Trolls.Taming.Infrastructure.TamedTrollStats.NoLava.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class TamedTrollStats_HitLog
    {
        /// <summary>
        /// A second postfix on Character.ApplyDamage besides TrollDefend_PlayerHit. Both receive
        /// the same hit.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            Features.Trolls.Taming.Infrastructure.TamedTrollStats.HitLog.Postfix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    internal static class TamedTrollStats_DamageFactor
    {
        private static void Postfix(Attack __instance, ref float __result)
        {
            Features.Trolls.Taming.Infrastructure.TamedTrollStats.DamageFactor.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
    internal static class TamedTrollStats_Resistances
    {
        /// <summary>
        /// __result is the damage modifier set the original returned. The postfix may replace it.
        /// </summary>
        private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
        {
            Features.Trolls.Taming.Infrastructure.TamedTrollStats.Resistances.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class TamedTrollStats_NoStagger
    {
        /// <summary>
        /// Returning false skips AddStaggerDamage, and __result becomes its return value.
        /// </summary>
        private static bool Prefix(Character __instance, float damage, ref bool __result)
        {
            return Features.Trolls.Taming.Infrastructure.TamedTrollStats.NoStagger.Prefix(__instance, damage, ref __result);
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class TrollHoverHook
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            Features.Trolls.Taming.Infrastructure.TrollHover.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class TrollTamingPatch_TamingUpdate
    {
        /// <summary>
        /// Returning false skips the game's TamingUpdate for that call.
        /// </summary>
        private static bool Prefix(Tameable __instance)
        {
            return Features.Trolls.Taming.Infrastructure.TrollTamingPatch.TamingUpdate.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetStatusString")]
    internal static class TrollTamingPatch_StatusString
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            Features.Trolls.Taming.Infrastructure.TrollTamingPatch.StatusString.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class TrollWaterKeep_KeepAway
    {
        /// <summary>
        /// Returning false skips BaseAI.Follow for that tick.
        /// </summary>
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            return Features.Trolls.Water.Infrastructure.TrollWaterKeep.KeepAway.Prefix(__instance, go, dt);
        }
    }

    [HarmonyPatch(typeof(global::WearNTear), "Damage")]
    internal static class TrollWaterKeep_NoShipDamage
    {
        /// <summary>
        /// VeryHigh priority makes this prefix run before the normal-priority prefixes on
        /// WearNTear.Damage in this file.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return Features.Trolls.Water.Infrastructure.TrollWaterKeep.NoShipDamage.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class TrollSpawnBoost_SpawnList
    {
        /// <summary>
        /// spawners is the list the original will read. The prefix receives that list object
        /// itself, not a copy.
        /// </summary>
        private static void Prefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
        {
            Features.Trolls.World.Infrastructure.TrollSpawnBoost.SpawnList.Prefix(__instance, spawners, eventSpawners);
        }

        /// <summary>
        /// A parameterless finalizer runs after every UpdateSpawnList call, including when it
        /// throws.
        /// </summary>
        private static void Finalizer()
        {
            Features.Trolls.World.Infrastructure.TrollSpawnBoost.SpawnList.Finalizer();
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    internal static class TrollSpawnBoost_SpawnRing
    {
        /// <summary>
        /// Taking spawnPoint and __result by ref lets the postfix change both the chosen point and
        /// the verdict on it.
        /// </summary>
        private static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            Features.Trolls.World.Infrastructure.TrollSpawnBoost.SpawnRing.Postfix(spawn, ref spawnPoint, ref __result);
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class TrollSpawnBoost_SpawnOne
    {
        private static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            // Runs before each single spawn with the spawn data and the point chosen for it.
            Features.Trolls.World.Infrastructure.TrollSpawnBoost.SpawnOne.Prefix(critter, spawnPoint);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    internal static class TrollSpawnBoost_LogForBoosted
    {
        private static void Prefix(Humanoid __instance)
        {
            Features.Trolls.World.Infrastructure.TrollSpawnBoost.LogForBoosted.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    internal static class TrollZones_Create
    {
        /// <summary>
        /// Harmony runs the prefix before CreateObjects and this postfix after it, whatever their
        /// order in the class.
        /// </summary>
        private static void Postfix()
        {
            Features.Trolls.World.Infrastructure.TrollZones.Create.Postfix();
        }

        /// <summary>
        /// currentNearObjects is the list of ZDOs the original is about to process.
        /// </summary>
        private static void Prefix(List<ZDO> currentNearObjects)
        {
            Features.Trolls.World.Infrastructure.TrollZones.Create.Prefix(currentNearObjects);
        }
    }
}
