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
using Object = UnityEngine.Object;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
	internal static class TrollTaming
	{
		public const string TrollPrefab = "Troll";

		private const string DonorPrefab = "Wolf";

		public const string OwnerKey = "stt_owner";

		public const string OwnerNameKey = "stt_owner_name";

		internal static string ShownName(this Component any)
		{
			Tameable val = ((any != null) ? any.GetComponent<Tameable>() : null);
			string text = "";
			try
			{
				// GetText can throw while the Tameable's network view is not ready yet. In that
				// case the code falls back to the GameObject name.
				text = ((val != null) ? val.GetText() : "");
			}
			catch (NullReferenceException)
			{
				text = "";
			}
			if (!string.IsNullOrEmpty(text))
			{
				return text;
			}
			if (!((Object)(object)any != (Object)null))
			{
				return "?";
			}
			return ((Object)any.gameObject).name;
		}

		internal static string Tag(this Component any)
		{
			if ((Object)(object)any == (Object)null)
			{
				return "?";
			}
			int instanceID = ((Object)any.gameObject).GetInstanceID();
			KeyValuePair<float, string> value;
			// Cached tags stay valid for 5 s per GameObject. Only tags that carry an stt_id are
			// cached, so a troll whose id appears later is not stuck with its untagged name.
			if (Tags.TryGetValue(instanceID, out value) && Time.time - value.Key < 5f)
			{
				return value.Value;
			}
			string text = ((Object)any.gameObject).name;
			ZDO zdo = null;
			try
			{
				zdo = Zdo(any.GetComponent<Character>());
			}
			catch (NullReferenceException)
			{
			}
			string text2 = ShownName(any);
			string text3 = ((zdo != null) ? zdo.GetString("stt_id", "") : "");
			if (text2.Length > 0 || text3.Length > 0)
			{
				text = ((text2.Length > 0) ? text2 : text) + ((text3.Length > 0) ? (" [" + text3 + "]") : "");
			}
			// The cache is cleared in full once it passes 300 entries, which bounds memory without
			// tracking the age of each entry.
			if (Tags.Count > 300)
			{
				Tags.Clear();
			}
			if (text3.Length > 0)
			{
				Tags[instanceID] = new KeyValuePair<float, string>(Time.time, text);
			}
			return text;
		}

		public static bool Install()
		{
			PrefabManager.OnVanillaPrefabsAvailable += AddTameable;
			ModLog.Verbose("TrollTaming: waiting for vanilla prefabs to make 'Troll' tameable");
			return true;
		}

		private static void AddTameable()
		{
			// It unsubscribes first so the prefab is only patched once, even if vanilla prefabs
			// become available again.
			PrefabManager.OnVanillaPrefabsAvailable -= AddTameable;
			GameObject prefab = PrefabManager.Instance.GetPrefab("Troll");
			GameObject prefab2 = PrefabManager.Instance.GetPrefab("Wolf");
			Tameable val = ((prefab2 != null) ? prefab2.GetComponent<Tameable>() : null);
			ModLog.Verbose("TrollTaming: prefabs troll " + (prefab != null) + ", donor Wolf " + (prefab2 != null) + " (Tameable " + (val != null) + ")");
			if ((Object)(object)prefab == (Object)null)
			{
				ModLog.Error("TrollTaming: prefab 'Troll' not found - no troll taming");
				return;
			}
			Tameable val2 = prefab.GetComponent<Tameable>();
			bool num = (Object)(object)val2 != (Object)null;
			if ((Object)(object)val2 == (Object)null)
			{
				val2 = prefab.AddComponent<Tameable>();
			}
			if ((Object)(object)val != (Object)null)
			{
				// The troll's idle sound becomes its tamed effect. The Wolf Tameable only decides
				// which branch runs, because no donor effects are passed in (donor is null).
				EffectList growl = (((Object)(object)prefab.GetComponent<BaseAI>() != (Object)null) ? prefab.GetComponent<BaseAI>().m_idleSound : null);
				val2.m_tamedEffect = TrollSounds(null, growl, "tamed");
				val2.m_sootheEffect = new EffectList();
				val2.m_petEffect = new EffectList();
				val2.m_unSummonEffect = new EffectList();
			}
			else
			{
				ModLog.Warn("TrollTaming: no Wolf Tameable to copy effects from - empty effects");
				val2.m_tamedEffect = new EffectList();
				val2.m_sootheEffect = new EffectList();
				val2.m_petEffect = new EffectList();
				val2.m_unSummonEffect = new EffectList();
			}
			val2.m_tamingTime = ModSettings.TameSeconds.Value;
			val2.m_commandable = true;
			val2.m_startsTamed = false;
			// With a fed duration of 0 the troll never counts as fed. Hunger is then hidden
			// through the GetStatusString postfix.
			val2.m_fedDuration = 0f;
			ModLog.Info("TrollTaming: Troll tameable (component " + (num ? "existed" : "added") + ", taming " + val2.m_tamingTime.ToString() + " s, commandable " + val2.m_commandable.ToString() + ", effects: troll growl when tamed, nothing on follow / stay / pet)");
			ModLog.Check("TrollTaming: troll taming time", val2.m_tamingTime, ModSettings.TameSeconds.Value, 0.001, "s");
		}

		private static EffectList TrollSounds(EffectList donor, EffectList growl, string what)
		{
			List<EffectList.EffectData> list = new List<EffectList.EffectData>();
			int num = 0;
			int num2 = 0;
			if (donor != null && donor.m_effectPrefabs != null)
			{
				foreach (EffectList.EffectData effectData in donor.m_effectPrefabs)
				{
					if (effectData != null && !((Object)(object)effectData.m_prefab == (Object)null))
					{
						// Donor parts whose prefab name starts with "sfx" are dropped and counted,
						// so only the troll's own growl is heard. Visual parts are kept.
						if (((Object)effectData.m_prefab).name.StartsWith("sfx", StringComparison.OrdinalIgnoreCase))
						{
							num++;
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
				foreach (EffectList.EffectData effectData2 in growl.m_effectPrefabs)
				{
					if (effectData2 != null && (Object)(object)effectData2.m_prefab != (Object)null)
					{
						list.Add(effectData2);
						num2++;
					}
				}
			}
			ModLog.Verbose("TrollTaming: " + what + " effect: " + list.Count + " part(s), wolf sounds removed " + num + ", troll growl parts " + num2);
			if (growl != null)
			{
				ModLog.CheckRange("TrollTaming: troll growl parts in the " + what + " effect", num2, 1.0, 100.0, "");
			}
			return new EffectList
			{
				m_effectPrefabs = list.ToArray()
			};
		}

		public static bool IsTroll(Component c)
		{
			if ((Object)(object)c != (Object)null)
			{
				return Utils.GetPrefabName(c.gameObject) == "Troll";
			}
			return false;
		}

		public static void StopFollow(MonsterAI? ai)
		{
			if ((Object)(object)ai == (Object)null)
			{
				return;
			}
			ai.SetFollowTarget(null);
			ZNetView component = ((Component)ai).GetComponent<ZNetView>();
			if ((Object)(object)component != (Object)null && component.IsValid() && component.IsOwner())
			{
				// Clearing the follow target in the ZDO only works on the owning client.
				// Elsewhere, only the local AI target is cleared.
				component.GetZDO().Set(ZDOVars.s_follow, "");
			}
		}

		public static ZDO? Zdo(Character? c)
		{
			ZNetView val = ((c != null) ? CharView(c) : null);
			if ((Object)(object)val == (Object)null || !val.IsValid())
			{
				return null;
			}
			return val.GetZDO();
		}

		public static long Owner(Character troll)
		{
			ZDO zdo = Zdo(troll);
			if (zdo == null)
			{
				return 0L;
			}
			return zdo.GetLong("stt_owner", 0L);
		}

		public static bool SetOwner(Character troll, Player? player)
		{
			ZDO zdo = Zdo(troll);
			if (zdo == null || (Object)(object)player == (Object)null)
			{
				ModLog.Warn("TrollTaming: cannot set the owner (zdo " + (zdo != null) + ", player " + ((Object)(object)player != (Object)null) + ")");
				if (zdo != null)
				{
					// Reaching this point means the player is null, so the result is always false
					// here and only the log wording differs.
					return (Object)(object)player != (Object)null;
				}
				return false;
			}
			zdo.Set("stt_owner", player.GetPlayerID());
			zdo.Set("stt_owner_name", player.GetPlayerName());
			ModLog.Verbose("TrollTaming: " + Tag(troll) + " owner = " + player.GetPlayerName() + " (" + player.GetPlayerID().ToString() + ")");
			// Success is confirmed by reading the value back rather than assuming the write
			// worked.
			return zdo.GetLong("stt_owner", 0L) == player.GetPlayerID();
		}

		public static bool Wears(Player? p)
		{
			// A slipper hash of 0 means the slipper item is not registered, so nobody counts as a
			// wearer.
			bool flag = (Object)(object)p != (Object)null && SlipperItem.Hash != 0 && ModSettings.On;
			if (!flag)
			{
				return flag;
			}
			VisEquipment component = ((Component)p).GetComponent<VisEquipment>();
			if (!((Object)(object)component != (Object)null))
			{
				return false;
			}
			return UtilityHash(component) == SlipperItem.Hash;
		}

		public static Player? NearestWearer(Vector3 pos, out float distance)
		{
			Player result = null;
			// When there is no wearer, distance stays at -1 and the result is null. TamingRules
			// then receives -1 as the distance.
			distance = -1f;
			foreach (Player allPlayer in Player.GetAllPlayers())
			{
				if (!((Object)(object)allPlayer == (Object)null) && !((Character)allPlayer).IsDead() && Wears(allPlayer))
				{
					float num = Vector3.Distance(pos, ((Component)allPlayer).transform.position);
					if ((Object)(object)result == (Object)null || num < distance)
					{
						result = allPlayer;
						distance = num;
					}
				}
			}
			return result;
		}

		public static int OwnTrollCount(Player? p, float range)
		{
			if ((Object)(object)p == (Object)null)
			{
				return 0;
			}
			long playerID = p.GetPlayerID();
			int num = 0;
			foreach (Character allCharacter in Character.GetAllCharacters())
			{
				if ((Object)(object)allCharacter != (Object)null && !allCharacter.IsDead() && allCharacter.IsTamed() && IsTroll(allCharacter) && Owner(allCharacter) == playerID && Vector3.Distance(((Component)p).transform.position, ((Component)allCharacter).transform.position) <= range)
				{
					num++;
				}
			}
			return num;
		}

		public static int TrollLimit(Player? p)
		{
			int setEffectHash = CostumeItems.SetEffectHash;
			// A player wearing the costume set effect may have 5 trolls, and everyone else 1. A
			// costume hash of 0 means the costume is not registered, so the limit is 1.
			if (!((Object)(object)p != (Object)null) || setEffectHash == 0 || (object)((Character)p).GetSEMan() == null || !((Character)p).GetSEMan().HaveStatusEffect(setEffectHash))
			{
				return 1;
			}
			return 5;
		}

		public static Character? OwnTroll(Player? p, out float distance)
		{
			Character result = null;
			// When there is no match, distance stays at -1 and the result is null.
			distance = -1f;
			if ((Object)(object)p == (Object)null)
			{
				return null;
			}
			long playerID = p.GetPlayerID();
			// This static list is reused to avoid allocating on every tick. It is not safe to
			// reuse from more than one thread.
			Trolls.Clear();
			foreach (Character allCharacter in Character.GetAllCharacters())
			{
				if ((Object)(object)allCharacter != (Object)null && !allCharacter.IsDead() && allCharacter.IsTamed() && IsTroll(allCharacter) && Owner(allCharacter) == playerID)
				{
					Trolls.Add(allCharacter);
				}
			}
			foreach (Character trolls in Trolls)
			{
				float num = Vector3.Distance(((Component)p).transform.position, ((Component)trolls).transform.position);
				if ((Object)(object)result == (Object)null || num < distance)
				{
					result = trolls;
					distance = num;
				}
			}
			return result;
		}

		private static readonly Dictionary<int, KeyValuePair<float, string>> Tags = new Dictionary<int, KeyValuePair<float, string>>();

		private static readonly AccessTools.FieldRef<VisEquipment, int> UtilityHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");

		private static readonly AccessTools.FieldRef<Character, ZNetView> CharView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

		private static readonly List<Character> Trolls = new List<Character>();
	}
	[HarmonyPatch(typeof(Tameable))]
	internal static class TrollTamingPatch
	{
		[HarmonyPatch("UpdateTaming")]
		internal static class TamingUpdate
		{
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
				// Returning false skips the game's own UpdateTaming for trolls, so the feeding and
				// taming logic never runs for them, even while the mod is switched off. Other
				// creatures fall through to the original.
				return false;
			}
		}

		[HarmonyPatch("GetStatusString")]
		internal static class StatusString
		{
			internal static void Postfix(Tameable __instance, ref string __result)
			{
				// Trolls are never fed, so the game would report them as hungry. The hungry string
				// is swapped for a happy or in-progress one, and any other status is left alone.
				if (!(__result != "$hud_tamehungry") && TrollTaming.IsTroll(__instance))
				{
					__result = (__instance.IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress");
				}
			}
		}

		private const float FallbackTick = 3f;

		internal const string FirstTameKey = "stevethetroll_first_tame";

		private const float DiagEverySeconds = 5f;

		private static float _nextDiag;

		private static readonly AccessTools.FieldRef<Tameable, Character> TCharacter = AccessTools.FieldRefAccess<Tameable, Character>("m_character");

		private static readonly AccessTools.FieldRef<Tameable, MonsterAI> TAI = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");

		private static readonly AccessTools.FieldRef<Tameable, ZNetView> TView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");

		private static readonly float TickSeconds = ReadTick();

		private static readonly Func<Tameable, float> GetRemaining = AccessTools.MethodDelegate<Func<Tameable, float>>(AccessTools.Method(typeof(Tameable), "GetRemainingTime"));

		private static readonly Action<Tameable> DoTame = AccessTools.MethodDelegate<Action<Tameable>>(AccessTools.Method(typeof(Tameable), "Tame"));

		private static float ReadTick()
		{
			FieldInfo fieldInfo = AccessTools.Field(typeof(Tameable), "m_tameDeltaTime");
			try
			{
				// m_tameDeltaTime may be a const, a static or missing. A const is read through
				// GetRawConstantValue, an instance field cannot be read without an object, and a
				// missing or non-positive value falls back to 3 s.
				object obj = ((fieldInfo != null && fieldInfo.IsLiteral) ? fieldInfo.GetRawConstantValue() : ((fieldInfo == null || !fieldInfo.IsStatic) ? null : fieldInfo.GetValue(null)));
				float num = ((obj is float num2 && num2 > 0f) ? num2 : 3f);
				ModLog.Verbose("TrollTamingPatch: m_tameDeltaTime " + ((fieldInfo == null) ? "not found" : ((fieldInfo.IsLiteral ? "const" : (fieldInfo.IsStatic ? "static" : "instance")) + " = " + ((obj != null) ? obj.ToString() : null))) + " -> tick " + num.ToString() + " s");
				return num;
			}
			catch (InvalidOperationException ex)
			{
				ModLog.Warn("TrollTamingPatch: m_tameDeltaTime unreadable (" + ex.Message + ") - tick " + 3f.ToString() + " s");
				return 3f;
			}
		}

		internal static string SelfCheck()
		{
			float tickSeconds = TickSeconds;
			bool flag = tickSeconds > 0f && GetRemaining != null && DoTame != null;
			ModLog.Verbose("TrollTamingPatch: self check tick " + tickSeconds.ToString() + " s, delegates " + (GetRemaining != null) + "/" + (DoTame != null));
			return (flag ? "PASS: " : "FAIL: ") + "tick " + tickSeconds.ToString() + " s, GetRemainingTime " + (GetRemaining != null) + ", Tame " + (DoTame != null);
		}

		private static void Tick(Tameable t)
		{
			ZNetView val = TView(t);
			Character val2 = TCharacter(t);
			if ((Object)(object)val == (Object)null || !val.IsValid() || !val.IsOwner() || (Object)(object)val2 == (Object)null || val2.IsDead())
			{
				return;
			}
			// This is sampled before the early exits so that a single throttle window covers every
			// diagnostic line in this tick. Diag moves the window 5 s forward.
			bool flag = Time.time >= _nextDiag;
			if (val2.IsTamed())
			{
				return;
			}
			// This picks up a changed TameSeconds setting on trolls that already exist, since
			// AddTameable only set the prefab once.
			if (!Mathf.Approximately(t.m_tamingTime, ModSettings.TameSeconds.Value))
			{
				ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(val2) + " taming time " + t.m_tamingTime.ToString() + " -> " + ModSettings.TameSeconds.Value.ToString() + " s (Tunable changed)");
				t.m_tamingTime = ModSettings.TameSeconds.Value;
			}
			float distance;
			Player val3 = TrollTaming.NearestWearer(((Component)val2).transform.position, out distance);
			float distance2;
			Character val4 = TrollTaming.OwnTroll(val3, out distance2);
			int num = TrollTaming.OwnTrollCount(val3, ModSettings.OwnTrollRange.Value);
			int num2 = TrollTaming.TrollLimit(val3);
			SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step step = SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.DecideWildLimit(distance, ModSettings.TameRange.Value, num, num2);
			// The global cap is only checked when the tamer is the local player, because
			// TrollRegistry counts trolls as this client sees them. Remote tamers are limited by
			// their own client.
			if (step == SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step.CountDown && (Object)(object)val3 == (Object)(object)Player.m_localPlayer && !SteveTheTroll.Features.Trolls.Combat.Domain.BreakRules.MayTameMore(TrollRegistry.LivingCount(), ModSettings.GlobalTameCap.Value))
			{
				if (flag)
				{
					Diag(val2, "wild - " + val3.GetPlayerName() + " already has " + TrollRegistry.LivingCount().ToString() + " living tamed trolls (cap " + ModSettings.GlobalTameCap.Value.ToString() + ")");
				}
				return;
			}
			float remainingTime = GetRemaining(t);
			if (flag)
			{
				Diag(val2, "wild, nearest wearer " + ((val3 != null) ? val3.GetPlayerName() : "none") + " at " + distance.ToString("F1") + " m (range " + ModSettings.TameRange.Value.ToString() + "), own tamed troll " + ((val4 != null) ? ((Object)val4).name : "none") + " at " + distance2.ToString("F1") + " m (limit " + ModSettings.OwnTrollRange.Value.ToString() + " m: " + num.ToString() + " of " + num2.ToString() + " allowed), left " + remainingTime.ToString("F1") + " s (" + SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Percent(remainingTime, t.m_tamingTime).ToString() + " %), step " + step.ToString());
			}
			if (step == SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step.CallOwnTroll)
			{
				CallTroll(val4, val3);
				return;
			}
			if (step != SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Step.CountDown)
			{
				return;
			}
			// The remaining time is written straight into the ZDO, so it persists and other
			// clients see the same countdown. Each tick removes TickSeconds, for example 3 s, so a
			// 30 s taming takes 10 owner ticks.
			float num3 = SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.CountDown(remainingTime, TickSeconds);
			val.GetZDO().Set(ZDOVars.s_tameTimeLeft, num3);
			float remainingTime2 = GetRemaining(t);
			ModLog.Check("TrollTamingPatch: " + TrollTaming.Tag(val2) + " stored taming time", remainingTime2, num3, 0.01, "s");
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(val2) + " taming by " + val3.GetPlayerName() + " at " + distance.ToString("F1") + " m: " + remainingTime.ToString("F1") + " -> " + num3.ToString("F1") + " s left");
			if (!SteveTheTroll.Features.Trolls.Taming.Domain.TamingRules.Done(num3))
			{
				return;
			}
			// The owner is set before DoTame, so anything that reacts to taming already finds the
			// stt_owner fields on the ZDO.
			bool flag2 = TrollTaming.SetOwner(val2, val3);
			string text = TrollRegistry.IdOf(val2);
			string text2 = TrollRegistry.NameFor(val2);
			t.SetText(text2);
			// The greeting uses the name without its last word. "Big Steve 2" becomes "Big Steve",
			// and a name with no space is used as it is.
			string text3 = (text2.Contains(" ") ? text2.Substring(0, text2.LastIndexOf(' ')) : text2);
			DoTame(t);
			if ((Object)(object)val3 == (Object)(object)Player.m_localPlayer)
			{
				// Only the first taming ever on this character shows the big notice. After that
				// the marker in m_customData switches it to the normal notice.
				if (!val3.m_customData.ContainsKey("stevethetroll_first_tame"))
				{
					val3.m_customData["stevethetroll_first_tame"] = "1";
					Notify.Big(Loc.T("stevethetroll_troll_coming", text3), Notify.Kind.Good);
				}
				else
				{
					Notify.Show(Loc.T("stevethetroll_troll_coming", text3), Notify.Kind.Good);
				}
			}
			else
			{
				ModLog.Verbose("TrollTamingPatch: tamer " + val3.GetPlayerName() + " is on another client - no 'is coming' message here");
			}
			ModLog.Info("TrollTamingPatch: " + TrollTaming.Tag(val2) + " tamed by " + val3.GetPlayerName() + " as '" + text2 + "' (owner set " + flag2 + ", tamed " + val2.IsTamed() + ")");
			ModLog.Check("TrollTamingPatch: " + TrollTaming.Tag(val2) + " tamed after the countdown", (val2.IsTamed() ? 1 : 0), 1.0, 0.0, "");
			TamedTrollStats.Refresh(val2);
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(val2) + " item set kept: '" + TrollSpawnBoost.Remember(val2) + "' (D-063)");
			SteveTheTroll.Features.Trolls.Home.Infrastructure.TrollArrival.Begin(val2, val3);
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(val2) + " id " + text + ", walking to " + val3.GetPlayerName());
		}

		private static void CallTroll(Character? own, Player? wearer)
		{
			MonsterAI val = ((own != null) ? ((Component)own).GetComponent<MonsterAI>() : null);
			ZNetView val2 = ((own != null) ? ((Component)own).GetComponent<ZNetView>() : null);
			if ((Object)(object)val == (Object)null || (Object)(object)wearer == (Object)null)
			{
				ModLog.VerboseWarn("TrollTamingPatch: cannot call the own troll (ai " + ((Object)(object)val != (Object)null) + ", wearer " + ((Object)(object)wearer != (Object)null) + ")");
			}
			else
			{
				// The call is skipped if the troll already follows the wearer, so calling every
				// tick does not log or reset the follow again.
				if ((Object)(object)val.GetFollowTarget() == (Object)(object)((Component)wearer).gameObject)
				{
					return;
				}
				// Only the ZDO owner may change the follow target, so on other clients the call is
				// left to the owning client.
				if ((Object)(object)val2 == (Object)null || !val2.IsValid() || !val2.IsOwner())
				{
					ModLog.Verbose("TrollTamingPatch: own troll " + TrollTaming.Tag(own) + " is owned by another client - it is called on that client");
					return;
				}
				val.SetFollowTarget(((Component)wearer).gameObject);
				ModLog.Info("TrollTamingPatch: " + wearer.GetPlayerName() + " already has a tamed troll (" + TrollTaming.Tag(own) + ") - no second taming, it now follows the wearer");
				ModLog.Check("TrollTamingPatch: called troll follows the wearer", (((Object)val.GetFollowTarget() == (Object)(object)((Component)wearer).gameObject) ? 1 : 0), 1.0, 0.0, "");
			}
		}

		private static void Diag(Character? troll, string what)
		{
			_nextDiag = Time.time + 5f;
			ModLog.Verbose("TrollTamingPatch: " + TrollTaming.Tag(troll) + " at " + ((Component)troll).transform.position.ToString("F0") + " " + what);
		}
	}
}
