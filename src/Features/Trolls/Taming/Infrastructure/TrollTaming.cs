/*
 * Makes the vanilla Troll prefab tameable once vanilla prefabs load, and takes over the game's
 * taming update for trolls with a countdown driven by the nearest living player wearing the
 * slipper utility item. TrollTaming holds the shared lookups: the owner stored on the troll's ZDO,
 * the nearest wearer, the wearer's own tamed trolls and troll limit, and cached log tags.
 * TrollTamingPatch's Harmony prefix runs Tick only on the client that owns the troll's network
 * view. Tick picks a step, then either calls the wearer's existing troll or counts the ZDO taming
 * time down by one tick. When the countdown finishes it sets the owner and name, tames the troll
 * and starts its walk to the tamer.
 */
using HarmonyLib;
using Jotunn.Managers;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
	internal static class TrollTaming
	{
		public const string TrollPrefab = "Troll";

		private const string DonorPrefab = "Wolf";

		public const string OwnerKey = "stt_owner";

		public const string OwnerNameKey = "stt_owner_name";

		/// <summary>
		/// Prefers the Tameable's display text, falling back to the GameObject name, or "?" for a
		/// null component; a NullReferenceException thrown inside GetText counts as no text.
		/// </summary>
		internal static string ShownName(this Component any)
		{
			Tameable tameable = any != null ? any.GetComponent<Tameable>() : null;
			string text = "";
			try
			{
				text = tameable != null ? tameable.GetText() : "";
			}
			catch (NullReferenceException)
			{
				text = "";
			}
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
			if (any == null)
			{
				return "?";
			}
			return any.gameObject.name;
		}

		/// <summary>
		/// Builds a log label such as "&lt;shown name&gt; [&lt;stt_id&gt;]" and caches it per
		/// instance ID for 5 seconds; only labels with an ID are cached, and the whole cache is
		/// dropped once it holds more than 300 entries.
		/// </summary>
		internal static string Tag(this Component any)
		{
			if (any == null)
			{
				return "?";
			}
			int instanceID = any.gameObject.GetInstanceID();
			KeyValuePair<float, string> value;
			if (Tags.TryGetValue(instanceID, out value) && Time.time - value.Key < 5f)
			{
				return value.Value;
			}
			string text = any.gameObject.name;
			ZDO zdo = null;
			try
			{
				zdo = Zdo(any.GetComponent<Character>());
			}
			catch (NullReferenceException)
			{
			}
			string shown = ShownName(any);
			string id = zdo != null ? zdo.GetString("stt_id", "") : "";
			if (shown.Length > 0 || id.Length > 0)
			{
				// With no shown name the GameObject name stays in front, so an ID alone still
				// yields "<object name> [<id>]".
				text = (shown.Length > 0 ? shown : text) + (id.Length > 0 ? " [" + id + "]" : "");
			}
			if (Tags.Count > 300)
			{
				Tags.Clear();
			}
			if (id.Length > 0)
			{
				Tags[instanceID] = new KeyValuePair<float, string>(Time.time, text);
			}
			return text;
		}

		public static bool Install()
		{
			// The prefab only exists after vanilla prefabs are loaded, so the change is deferred
			// to that event.
			PrefabManager.OnVanillaPrefabsAvailable += AddTameable;
			ModLog.Verbose("TrollTaming: waiting for vanilla prefabs to make 'Troll' tameable");
			return true;
		}

		private static void AddTameable()
		{
			// Unsubscribing first makes the edit run once even if the event fires again.
			PrefabManager.OnVanillaPrefabsAvailable -= AddTameable;
			GameObject prefab = PrefabManager.Instance.GetPrefab(TrollPrefab);
			GameObject wolf = PrefabManager.Instance.GetPrefab(DonorPrefab);
			Tameable wolfTameable = wolf != null ? wolf.GetComponent<Tameable>() : null;
			ModLog.Verbose("TrollTaming: prefabs troll " + (prefab != null) + ", donor Wolf " + (wolf != null) + " (Tameable " + (wolfTameable != null) + ")");
			if (prefab == null)
			{
				ModLog.Error("TrollTaming: prefab 'Troll' not found - no troll taming");
				return;
			}
			Tameable tameable = prefab.GetComponent<Tameable>();
			bool existed = tameable != null;
			if (tameable == null)
			{
				tameable = prefab.AddComponent<Tameable>();
			}
			// The donor's Tameable is only checked for presence; in both branches every effect
			// list is replaced, and only the tamed effect gets the troll's own idle sound.
			if (wolfTameable != null)
			{
				EffectList growl = prefab.GetComponent<BaseAI>() != null ? prefab.GetComponent<BaseAI>().m_idleSound : null;
				tameable.m_tamedEffect = TrollSounds(null, growl, "tamed");
				tameable.m_sootheEffect = new EffectList();
				tameable.m_petEffect = new EffectList();
				tameable.m_unSummonEffect = new EffectList();
			}
			else
			{
				ModLog.Warn("TrollTaming: no Wolf Tameable to copy effects from - empty effects");
				tameable.m_tamedEffect = new EffectList();
				tameable.m_sootheEffect = new EffectList();
				tameable.m_petEffect = new EffectList();
				tameable.m_unSummonEffect = new EffectList();
			}
			// Taming time comes from the setting at load; Tick re-applies it to instances when the
			// setting changes later.
			tameable.m_tamingTime = ModSettings.TameSeconds.Value;
			tameable.m_commandable = true;
			tameable.m_startsTamed = false;
			tameable.m_fedDuration = 0f;
			ModLog.Info("TrollTaming: Troll tameable (component " + (existed ? "existed" : "added") + ", taming " + tameable.m_tamingTime.ToString() + " s, commandable " + tameable.m_commandable.ToString() + ", effects: troll growl when tamed, nothing on follow / stay / pet)");
			ModLog.Check("TrollTaming: troll taming time", tameable.m_tamingTime, ModSettings.TameSeconds.Value, 0.001, "s");
		}

		/// <summary>
		/// Merges two effect lists: donor entries whose prefab name starts with "sfx" (any case)
		/// are dropped, other donor entries are kept, and every non-null growl entry is appended;
		/// null lists or entries are skipped.
		/// </summary>
		private static EffectList TrollSounds(EffectList donor, EffectList growl, string what)
		{
			List<EffectList.EffectData> list = new List<EffectList.EffectData>();
			int removed = 0;
			int growlParts = 0;
			if (donor != null && donor.m_effectPrefabs != null)
			{
				foreach (EffectList.EffectData effectData in donor.m_effectPrefabs)
				{
					if (effectData != null && effectData.m_prefab != null)
					{
						if (effectData.m_prefab.name.StartsWith("sfx", StringComparison.OrdinalIgnoreCase))
						{
							removed++;
						}
						else
						{
							list.Add(effectData);
						}
					}
				}
			}
			if (growl != null && growl.m_effectPrefabs != null)
			{
				foreach (EffectList.EffectData effectData in growl.m_effectPrefabs)
				{
					if (effectData != null && effectData.m_prefab != null)
					{
						list.Add(effectData);
						growlParts++;
					}
				}
			}
			ModLog.Verbose("TrollTaming: " + what + " effect: " + list.Count + " part(s), wolf sounds removed " + removed + ", troll growl parts " + growlParts);
			if (growl != null)
			{
				// Fewer than 1 growl part means the troll's idle sound had no usable prefab.
				ModLog.CheckRange("TrollTaming: troll growl parts in the " + what + " effect", growlParts, 1.0, 100.0, "");
			}
			return new EffectList
			{
				m_effectPrefabs = list.ToArray()
			};
		}

		public static bool IsTroll(Component c)
		{
			if (c != null)
			{
				return Utils.GetPrefabName(c.gameObject) == TrollPrefab;
			}
			return false;
		}

		public static void StopFollow(MonsterAI? ai)
		{
			if (ai == null)
			{
				return;
			}
			ai.SetFollowTarget(null);
			ZNetView view = ai.GetComponent<ZNetView>();
			// Only the view owner may write the ZDO; on other clients only the local follow target
			// is cleared.
			if (view != null && view.IsValid() && view.IsOwner())
			{
				view.GetZDO().Set(ZDOVars.s_follow, "");
			}
		}

		/// <summary>
		/// Reads Character.m_nview through a field accessor and returns null for a null character
		/// or an invalid view.
		/// </summary>
		public static ZDO? Zdo(Character? c)
		{
			ZNetView view = c != null ? CharView(c) : null;
			if (view == null || !view.IsValid())
			{
				return null;
			}
			return view.GetZDO();
		}

		/// <summary>
		/// 0 means no owner or no valid ZDO.
		/// </summary>
		public static long Owner(Character troll)
		{
			ZDO zdo = Zdo(troll);
			if (zdo == null)
			{
				return 0L;
			}
			return zdo.GetLong(OwnerKey, 0L);
		}

		/// <summary>
		/// Returns true only when the stored owner ID reads back equal to the player's ID; whenever
		/// the ZDO or player is missing the result is false.
		/// </summary>
		public static bool SetOwner(Character troll, Player? player)
		{
			ZDO zdo = Zdo(troll);
			if (zdo == null || player == null)
			{
				ModLog.Warn("TrollTaming: cannot set the owner (zdo " + (zdo != null) + ", player " + (player != null) + ")");
				if (zdo != null)
				{
					return player != null;
				}
				return false;
			}
			zdo.Set(OwnerKey, player.GetPlayerID());
			zdo.Set(OwnerNameKey, player.GetPlayerName());
			ModLog.Verbose("TrollTaming: " + Tag(troll) + " owner = " + player.GetPlayerName() + " (" + player.GetPlayerID().ToString() + ")");
			return zdo.GetLong(OwnerKey, 0L) == player.GetPlayerID();
		}

		/// <summary>
		/// Compares the private current utility item hash with the registered slipper hash; an
		/// unregistered hash of 0 or the mod being off always yields false.
		/// </summary>
		public static bool Wears(Player? p)
		{
			if (p == null || SlipperItem.Hash == 0 || !ModSettings.On)
			{
				return false;
			}
			VisEquipment equipment = p.GetComponent<VisEquipment>();
			if (equipment == null)
			{
				return false;
			}
			return UtilityHash(equipment) == SlipperItem.Hash;
		}

		/// <summary>
		/// Returns null and distance -1 when no living player wears the item; ties keep the first
		/// player found.
		/// </summary>
		public static Player? NearestWearer(Vector3 pos, out float distance)
		{
			Player result = null;
			distance = -1f;
			foreach (Player player in Player.GetAllPlayers())
			{
				if (player != null && !player.IsDead() && Wears(player))
				{
					float away = Vector3.Distance(pos, player.transform.position);
					if (result == null || away < distance)
					{
						result = player;
						distance = away;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Counts living tamed trolls owned by p within range of p, so trolls left farther away do
		/// not count.
		/// </summary>
		public static int OwnTrollCount(Player? p, float range)
		{
			if (p == null)
			{
				return 0;
			}
			long playerID = p.GetPlayerID();
			int count = 0;
			foreach (Character character in Character.GetAllCharacters())
			{
				if (character != null && !character.IsDead() && character.IsTamed() && IsTroll(character) && Owner(character) == playerID && Vector3.Distance(p.transform.position, character.transform.position) <= range)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// 1 normally, 5 while the player has the costume set status effect; an unregistered set
		/// hash of 0 also gives 1.
		/// </summary>
		public static int TrollLimit(Player? p)
		{
			int setEffectHash = CostumeItems.SetEffectHash;
			if (p == null || setEffectHash == 0 || p.GetSEMan() == null || !p.GetSEMan().HaveStatusEffect(setEffectHash))
			{
				return 1;
			}
			return 5;
		}

		/// <summary>
		/// Returns the player's nearest living tamed troll at any distance, with distance -1 when
		/// there is none.
		/// </summary>
		public static Character? OwnTroll(Player? p, out float distance)
		{
			Character result = null;
			distance = -1f;
			if (p == null)
			{
				return null;
			}
			long playerID = p.GetPlayerID();
			// The shared Trolls list is refilled on every call, so its contents are only valid
			// until the next call.
			Trolls.Clear();
			foreach (Character character in Character.GetAllCharacters())
			{
				if (character != null && !character.IsDead() && character.IsTamed() && IsTroll(character) && Owner(character) == playerID)
				{
					Trolls.Add(character);
				}
			}
			foreach (Character troll in Trolls)
			{
				float away = Vector3.Distance(p.transform.position, troll.transform.position);
				if (result == null || away < distance)
				{
					result = troll;
					distance = away;
				}
			}
			return result;
		}

		/// <summary>
		/// Instance ID to (creation time, label) for Tag.
		/// </summary>
		private static readonly Dictionary<int, KeyValuePair<float, string>> Tags = new Dictionary<int, KeyValuePair<float, string>>();

		private static readonly AccessTools.FieldRef<VisEquipment, int> UtilityHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");

		private static readonly AccessTools.FieldRef<Character, ZNetView> CharView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

		/// <summary>
		/// Scratch list reused by OwnTroll to avoid allocating each call.
		/// </summary>
		private static readonly List<Character> Trolls = new List<Character>();
	}
	[HarmonyPatch(typeof(Tameable))]
	internal static class TrollTamingPatch
	{
		[HarmonyPatch("UpdateTaming")]
		internal static class TamingUpdate
		{
			/// <summary>
			/// Returning false skips the vanilla taming update for every troll, so with the mod off
			/// trolls are never tamed through that update at all; other creatures run the vanilla
			/// code.
			/// </summary>
			internal static bool Prefix(Tameable __instance)
			{
				if (!TrollTaming.IsTroll(__instance))
				{
					return true;
				}
				if (ModSettings.On)
				{
					Tick(__instance);
				}
				return false;
			}
		}

		[HarmonyPatch("GetStatusString")]
		internal static class StatusString
		{
			/// <summary>
			/// Trolls never show the hungry status: a tamed troll shows happy, a wild one shows
			/// taming in progress.
			/// </summary>
			internal static void Postfix(Tameable __instance, ref string __result)
			{
				if (__result == "$hud_tamehungry" && TrollTaming.IsTroll(__instance))
				{
					__result = (__instance.IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress");
				}
			}
		}

		private const float FallbackTick = 3f;

		internal const string FirstTameKey = "stevethetroll_first_tame";

		private const float DiagEverySeconds = 5f;

		/// <summary>
		/// Shared by all trolls, so at most one diagnostic line is logged every 5 seconds overall.
		/// </summary>
		private static float _nextDiag;

		private static readonly AccessTools.FieldRef<Tameable, Character> TCharacter = AccessTools.FieldRefAccess<Tameable, Character>("m_character");

		private static readonly AccessTools.FieldRef<Tameable, MonsterAI> TAI = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");

		private static readonly AccessTools.FieldRef<Tameable, ZNetView> TView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");

		/// <summary>
		/// Static initialisation order matters: TickSeconds is read here, after the field accessors
		/// above.
		/// </summary>
		private static readonly float TickSeconds = ReadTick();

		private static readonly Func<Tameable, float> GetRemaining = AccessTools.MethodDelegate<Func<Tameable, float>>(AccessTools.Method(typeof(Tameable), "GetRemainingTime"));

		private static readonly Action<Tameable> DoTame = AccessTools.MethodDelegate<Action<Tameable>>(AccessTools.Method(typeof(Tameable), "Tame"));

		/// <summary>
		/// Uses the game's m_tameDeltaTime when it is a const or a static field with a positive
		/// float value; an instance field, a missing field, a non-float or a value of 0 or less
		/// gives the 3 second fallback.
		/// </summary>
		private static float ReadTick()
		{
			FieldInfo fieldInfo = AccessTools.Field(typeof(Tameable), "m_tameDeltaTime");
			try
			{
				object value = fieldInfo != null && fieldInfo.IsLiteral ? fieldInfo.GetRawConstantValue() : fieldInfo == null || !fieldInfo.IsStatic ? null : fieldInfo.GetValue(null);
				float tick = value is float read && read > 0f ? read : FallbackTick;
				ModLog.Verbose("TrollTamingPatch: m_tameDeltaTime " + (fieldInfo == null ? "not found" : (fieldInfo.IsLiteral ? "const" : fieldInfo.IsStatic ? "static" : "instance") + " = " + value) + " -> tick " + tick.ToString() + " s");
				return tick;
			}
			catch (InvalidOperationException ex)
			{
				ModLog.Warn("TrollTamingPatch: m_tameDeltaTime unreadable (" + ex.Message + ") - tick " + FallbackTick.ToString() + " s");
				return FallbackTick;
			}
		}

		/// <summary>
		/// Reports PASS only if the tick is positive and both private Tameable methods were bound.
		/// </summary>
		internal static string SelfCheck()
		{
			bool ok = TickSeconds > 0f && GetRemaining != null && DoTame != null;
			ModLog.Verbose("TrollTamingPatch: self check tick " + TickSeconds.ToString() + " s, delegates " + (GetRemaining != null) + "/" + (DoTame != null));
			return (ok ? "PASS: " : "FAIL: ") + "tick " + TickSeconds.ToString() + " s, GetRemainingTime " + (GetRemaining != null) + ", Tame " + (DoTame != null);
		}

		private static void Tick(Tameable t)
		{
			ZNetView view = TView(t);
			Character troll = TCharacter(t);
			// Only the owner of the troll's network view changes taming state, so the countdown
			// runs once across clients.
			if (view == null || !view.IsValid() || !view.IsOwner() || troll == null || troll.IsDead())
			{
				return;
			}
			// Computed before the tamed check, but only Diag moves the next diagnostic time
			// forward.
			bool diag = Time.time >= _nextDiag;
			if (troll.IsTamed())
			{
				return;
			}
			// Keeps live instances in step with a changed taming-time setting.
			if (!Mathf.Approximately(t.m_tamingTime, ModSettings.TameSeconds.Value))
			{
				ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(troll) + " taming time " + t.m_tamingTime.ToString() + " -> " + ModSettings.TameSeconds.Value.ToString() + " s (Tunable changed)");
				t.m_tamingTime = ModSettings.TameSeconds.Value;
			}
			float distance;
			Player wearer = TrollTaming.NearestWearer(troll.transform.position, out distance);
			float ownDistance;
			Character own = TrollTaming.OwnTroll(wearer, out ownDistance);
			int owned = TrollTaming.OwnTrollCount(wearer, ModSettings.OwnTrollRange.Value);
			int limit = TrollTaming.TrollLimit(wearer);
			SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step step = SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.DecideWildLimit(distance, ModSettings.TameRange.Value, owned, limit);
			// The global cap on living tamed trolls is only checked when the local player is the
			// wearer, since the registry count here is this client's.
			if (step == SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step.CountDown && wearer == Player.m_localPlayer && !SteveTheTroll.Features.Trolls.Combat.Domain.BreakRules.MayTameMore(TrollRegistry.LivingCount(), ModSettings.GlobalTameCap.Value))
			{
				if (diag)
				{
					Diag(troll, "wild - " + wearer.GetPlayerName() + " already has " + TrollRegistry.LivingCount().ToString() + " living tamed trolls (cap " + ModSettings.GlobalTameCap.Value.ToString() + ")");
				}
				return;
			}
			float remainingTime = GetRemaining(t);
			if (diag)
			{
				Diag(troll, "wild, nearest wearer " + ((wearer != null) ? wearer.GetPlayerName() : "none") + " at " + distance.ToString("F1") + " m (range " + ModSettings.TameRange.Value.ToString() + "), own tamed troll " + ((own != null) ? own.name : "none") + " at " + ownDistance.ToString("F1") + " m (limit " + ModSettings.OwnTrollRange.Value.ToString() + " m: " + owned.ToString() + " of " + limit.ToString() + " allowed), left " + remainingTime.ToString("F1") + " s (" + SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Percent(remainingTime, t.m_tamingTime).ToString() + " %), step " + step.ToString());
			}
			if (step == SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step.CallOwnTroll)
			{
				CallTroll(own, wearer);
				return;
			}
			if (step != SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step.CountDown)
			{
				return;
			}
			// The countdown value is written to the ZDO and then read back through
			// GetRemainingTime to confirm the store took effect.
			float left = SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.CountDown(remainingTime, TickSeconds);
			view.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
			float stored = GetRemaining(t);
			ModLog.Check("TrollTamingPatch: " + TrollTaming.Tag(troll) + " stored taming time", stored, left, 0.01, "s");
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(troll) + " taming by " + wearer.GetPlayerName() + " at " + distance.ToString("F1") + " m: " + remainingTime.ToString("F1") + " -> " + left.ToString("F1") + " s left");
			// Nothing more happens until the countdown reaches its finished state; each later tick
			// continues from the stored time.
			if (!SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Done(left))
			{
				return;
			}
			// The owner is stored before Tame so any owner lookup during taming already sees the
			// tamer.
			bool ownerSet = TrollTaming.SetOwner(troll, wearer);
			string id = TrollRegistry.IdOf(troll);
			string name = TrollRegistry.NameFor(troll);
			t.SetText(name);
			// The greeting drops the last word of a name with spaces: "Gruk the Tall" becomes
			// "Gruk the"; a single-word name is used whole.
			string greeting = (name.Contains(" ") ? name.Substring(0, name.LastIndexOf(' ')) : name);
			DoTame(t);
			if (wearer == Player.m_localPlayer)
			{
				// The key in the player's custom data marks the first taming, which gets the big
				// notification; later tamings get the normal one.
				if (!wearer.m_customData.ContainsKey(FirstTameKey))
				{
					wearer.m_customData[FirstTameKey] = "1";
					Notify.Big(Loc.T("stevethetroll_troll_coming", greeting), Notify.Kind.Good);
				}
				else
				{
					Notify.Show(Loc.T("stevethetroll_troll_coming", greeting), Notify.Kind.Good);
				}
			}
			else
			{
				ModLog.Verbose("TrollTamingPatch: tamer " + wearer.GetPlayerName() + " is on another client - no 'is coming' message here");
			}
			ModLog.Info("TrollTamingPatch: " + TrollTaming.Tag(troll) + " tamed by " + wearer.GetPlayerName() + " as '" + name + "' (owner set " + ownerSet + ", tamed " + troll.IsTamed() + ")");
			ModLog.Check("TrollTamingPatch: " + TrollTaming.Tag(troll) + " tamed after the countdown", (troll.IsTamed() ? 1 : 0), 1.0, 0.0, "");
			TamedTrollStats.Refresh(troll);
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(troll) + " item set kept: '" + TrollSpawnBoost.Remember(troll) + "' (D-063)");
			SteveTheTroll.Features.Trolls.Home.Infrastructure.TrollArrival.Begin(troll, wearer);
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(troll) + " id " + id + ", walking to " + wearer.GetPlayerName());
		}

		/// <summary>
		/// Makes the wearer's existing tamed troll follow the wearer instead of taming another;
		/// nothing changes if it already follows them.
		/// </summary>
		private static void CallTroll(Character? own, Player? wearer)
		{
			MonsterAI ai = ((own != null) ? own.GetComponent<MonsterAI>() : null);
			ZNetView view = ((own != null) ? own.GetComponent<ZNetView>() : null);
			if (ai == null || wearer == null)
			{
				ModLog.VerboseWarn("TrollTamingPatch: cannot call the own troll (ai " + (ai != null) + ", wearer " + (wearer != null) + ")");
			}
			else
			{
				if (ai.GetFollowTarget() == wearer.gameObject)
				{
					return;
				}
				// Only the client owning the called troll's view sets its follow target; other
				// clients leave it to that client.
				if (view == null || !view.IsValid() || !view.IsOwner())
				{
					ModLog.Verbose("TrollTamingPatch: own troll " + TrollTaming.Tag(own) + " is owned by another client - it is called on that client");
					return;
				}
				ai.SetFollowTarget(wearer.gameObject);
				ModLog.Info("TrollTamingPatch: " + wearer.GetPlayerName() + " already has a tamed troll (" + TrollTaming.Tag(own) + ") - no second taming, it now follows the wearer");
				ModLog.Check("TrollTamingPatch: called troll follows the wearer", (ai.GetFollowTarget() == wearer.gameObject ? 1 : 0), 1.0, 0.0, "");
			}
		}

		/// <summary>
		/// Sets the next diagnostic time so the caller's interval check limits how often these
		/// lines appear.
		/// </summary>
		private static void Diag(Character? troll, string what)
		{
			_nextDiag = Time.time + DiagEverySeconds;
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(troll) + " at " + troll.transform.position.ToString("F0") + " " + what);
		}
	}
}
