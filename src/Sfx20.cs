/*
 * Sfx20 adds a prefix to a key and posts it through Sfx04.Native. Inputs keeps each local
 * profile's keyboard keys for the two extra skill actions. When a profile's bindings are applied,
 * Check repairs bindings on the wrong element. The first time that profile file name is seen,
 * Check also refills unchosen actions from the config entry or with X and C, then stores the
 * current keys back. When bindings change, Remember repairs again and stores the new keys, but
 * only for profiles Check has already handled, so Check reads the entry before it is rewritten.
 */
namespace JiraiyaMod
{
    /// One-shot native events named Play_Jiraiya20_*.
    public static class Sfx20
    {
        public static void Play(string key, UnityEngine.Vector3 position, float gain = 1f)
        {
            Sfx04.Native("Play_Jiraiya20_" + key, position, gain);
        }
    }

    /// Remembers the Extra Skill 1/2 keys each local RoR2 profile last chose and restores
    /// them (with X/C, when never chosen) if they are lost from the Rewired actions.
    public static class Inputs
    {
        const string Section = "Extra skill keys (managed automatically)";
        /// <summary>
        /// Holds the file names Check has handled in this process. Restoring happens once per name,
        /// and Remember ignores names that are not in it.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> checkedProfiles = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Maps KeyCode to element id. It is keyed by the key alone, so the first probe's answer is
        /// reused for every map and action.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<int, int> expectedId = new System.Collections.Generic.Dictionary<int, int>();

        static void Log(string text) { Plugin.Instance.Log.LogInfo("JIRAIYA_KEYS " + text); }

        public static void Install()
        {
            // Check runs before orig, so a repaired or restored map is the one that gets applied.
            // A thrown exception is logged and orig still runs.
            On.RoR2.LocalUser.ApplyUserProfileBindingsToRewiredPlayer += (orig, self) =>
            {
                try { Check(self.userProfile); } catch (System.Exception e) { Plugin.Instance.Log.LogWarning("JIRAIYA_KEYS check skipped: " + e); }
                orig(self);
            };
            // Check raises this event itself after changing a map, so its own edits are also
            // stored by Remember.
            RoR2.InputBindingDisplayController.onBindingsChanged += () =>
            {
                try { foreach (var user in RoR2.LocalUserManager.readOnlyLocalUsersList) Remember(user.userProfile); }
                catch (System.Exception e) { Plugin.Instance.Log.LogWarning("JIRAIYA_KEYS remember skipped: " + e); }
            };
        }

        /// <summary>
        /// Index 0 is the first extra skill's action id and index 1 the second. Slot numbers
        /// elsewhere follow this order.
        /// </summary>
        static int[] Slots => new[]
        {
            ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId,
            ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId,
        };

        static System.Collections.Generic.List<Rewired.ActionElementMap> Bindings(Rewired.KeyboardMap map, int action)
        {
            var list = new System.Collections.Generic.List<Rewired.ActionElementMap>();
            // Returns a separate list, so callers may delete bindings from the map while they loop
            // over it.
            foreach (var m in map.AllMaps) if (m.actionId == action) list.Add(m);
            return list;
        }

        static UnityEngine.KeyCode Key(Rewired.ActionElementMap m) { return (UnityEngine.KeyCode)m.keyboardKeyCode; }

        /// The elementIdentifierId a fresh binding of this key gets, probed through an
        /// isolated duplicate map (never the real profile) and cached per KeyCode;
        /// -1 when the mapping is unknown.
        static int ExpectedId(Rewired.KeyboardMap map, int action, UnityEngine.KeyCode key)
        {
            if (expectedId.TryGetValue((int)key, out int cached)) return cached;
            // Every binding of the action is removed from the copy, so the binding created next is
            // the only match found below.
            var probe = new Rewired.KeyboardMap(map);
            probe.DeleteElementMapsWithAction(action);
            probe.CreateElementMap(action, Rewired.Pole.Positive, key, Rewired.ModifierKeyFlags.None);
            // -1 is cached too, so a key that produced no binding is not probed again.
            int id = -1;
            foreach (var m in probe.AllMaps) if (m.actionId == action) { id = m.elementIdentifierId; break; }
            expectedId[(int)key] = id;
            return id;
        }

        static Rewired.ModifierKeyFlags Modifiers(Rewired.ActionElementMap m)
        {
            var flags = Rewired.ModifierKeyFlags.None;
            // Each of the three modifier slots adds its flag, and any other value adds nothing.
            foreach (var k in new[] { m.modifierKey1, m.modifierKey2, m.modifierKey3 })
            {
                switch (k)
                {
                    case Rewired.ModifierKey.Control: flags |= Rewired.ModifierKeyFlags.Control; break;
                    case Rewired.ModifierKey.Alt: flags |= Rewired.ModifierKeyFlags.Alt; break;
                    case Rewired.ModifierKey.Shift: flags |= Rewired.ModifierKeyFlags.Shift; break;
                    case Rewired.ModifierKey.Command: flags |= Rewired.ModifierKeyFlags.Command; break;
                }
            }
            return flags;
        }

        /// An action counts as unchosen when it has no binding, or only bindings whose
        /// element is the shipped default, the one derived for Alpha1/Alpha2, or the
        /// fixed fallback id.
        static bool Unchosen(Rewired.KeyboardMap map, int action, int slot)
        {
            var def = slot == 0 ? ExtraSkillSlots.RewiredAction.FirstExtraSkill : ExtraSkillSlots.RewiredAction.SecondExtraSkill;
            var maps = Bindings(map, action);
            if (maps.Count == 0) return true;
            int shipped = def.DefaultKeyboardMap.elementIdentifierId;
            int derived = ExpectedId(map, action, slot == 0 ? UnityEngine.KeyCode.Alpha1 : UnityEngine.KeyCode.Alpha2);
            // Slot 0 gives 99 and slot 1 gives 78.
            int custom = (slot == 0 ? 120 : 99) - 21;
            foreach (var m in maps)
            {
                int id = m.elementIdentifierId;
                // Any binding on another element means the player chose it. For example, if the
                // only binding has the shipped default id, the action counts as unchosen and Check
                // may refill it.
                if (id != shipped && id != derived && id != custom) return false;
            }
            return true;
        }

        /// Rebinds keyboard buttons whose element does not match the one derived for
        /// their key.
        static bool Repair(Rewired.KeyboardMap map, int action)
        {
            bool changed = false;
            foreach (var m in Bindings(map, action))
            {
                if (m.elementType != Rewired.ControllerElementType.Button || m.keyboardKeyCode == Rewired.KeyboardKeyCode.None) continue;
                var key = Key(m);
                int expected = ExpectedId(map, action, key);
                // Skips keys with no known element (-1) and bindings that are already on the
                // expected element.
                if (expected < 0 || expected == m.elementIdentifierId) continue;
                Log("repair action " + action + ": shown "+ key + " but element " + m.elementIdentifierId + " (" + m.elementIdentifierName + ") fired; rebound to " + key);
                // Pole and modifiers are read before the delete, so the recreated binding keeps
                // them and only its element changes.
                var pole = m.axisContribution;
                var mods = Modifiers(m);
                map.DeleteElementMap(m.id);
                map.CreateElementMap(action, pole, key, mods);
                changed = true;
            }
            return changed;
        }

        static string Describe(Rewired.KeyboardMap map, int action)
        {
            var maps = Bindings(map, action);
            if (maps.Count == 0) return "";
            var m = maps[0];
            var mods = Modifiers(m);
            // Only the first binding is described. X alone gives "X", X with modifiers gives "X:"
            // plus the flags as an integer, and no binding gives an empty string.
            return Key(m).ToString() + (mods == Rewired.ModifierKeyFlags.None ? "" : ":" + (int)mods);
        }

        static bool TryParse(string text, out UnityEngine.KeyCode key, out Rewired.ModifierKeyFlags mods)
        {
            key = UnityEngine.KeyCode.None;
            mods = Rewired.ModifierKeyFlags.None;
            if (string.IsNullOrEmpty(text)) return false;
            var parts = text.Split(':');
            try
            {
                // This is the inverse of Describe. An unknown key name, a bad number or a None key
                // makes it return false instead of throwing.
                key = (UnityEngine.KeyCode)System.Enum.Parse(typeof(UnityEngine.KeyCode), parts[0]);
                if (parts.Length > 1) mods = (Rewired.ModifierKeyFlags)int.Parse(parts[1]);
                return key != UnityEngine.KeyCode.None;
            }
            catch { return false; }
        }

        static bool Assign(Rewired.KeyboardMap map, int action, UnityEngine.KeyCode key, Rewired.ModifierKeyFlags mods, string why)
        {
            foreach (var m in map.AllMaps)
            {
                // If another action already uses the same key with the same modifiers, the key is
                // not assigned and this action keeps its bindings.
                if (m.actionId != action && (int)m.keyboardKeyCode == (int)key && Modifiers(m) == mods)
                {
                    Log("not assigning " + key + " to action " + action + " (" + why + "): already used by action " + m.actionId + "; keeping " + Describe(map, action));
                    return false;
                }
            }
            var maps = Bindings(map, action);
            // If the action already has exactly this key, these modifiers and this element, there
            // is nothing to do, so no save or event follows.
            if (maps.Count == 1 && Key(maps[0]) == key && Modifiers(maps[0]) == mods && ExpectedId(map, action, key) == maps[0].elementIdentifierId) return false;
            map.DeleteElementMapsWithAction(action);
            map.CreateElementMap(action, Rewired.Pole.Positive, key, mods);
            Log("action " + action + " -> " + key + " (" + why + ")");
            return true;
        }

        static BepInEx.Configuration.ConfigEntry<string> Entry(RoR2.UserProfile profile)
        {
            // Bind returns the existing entry for this profile, or creates one with an empty
            // value.
            return Plugin.Instance.Config.Bind(Section, "Profile " + profile.fileName, "",
                "Extra skill 1 and 2 keys last chosen in this RoR2 profile (Jiraiya restores them if they are lost). Delete the line to give this profile X and C again.");
        }

        static void Check(RoR2.UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || string.IsNullOrEmpty(profile.fileName)) return;
            var map = profile.keyboardMap;
            int[] slots = Slots;
            bool changed = false;
            foreach (int action in slots) changed |= Repair(map, action);
            // Repair runs on every call. The restore block runs only once per file name in each
            // process.
            if (checkedProfiles.Add(profile.fileName))
            {
                var entry = Entry(profile);
                // An empty value splits into one part, so only the first launch branch can apply.
                // "X,C" gives two parts that parse. "," gives two empty parts that neither parse
                // nor equal "", so nothing is assigned.
                var remembered = entry.Value.Split(',');
                for (int slot = 0; slot < 2; slot++)
                {
                    if (!Unchosen(map, slots[slot], slot)) continue;
                    if (remembered.Length == 2 && TryParse(remembered[slot], out var key, out var mods))
                        changed |= Assign(map, slots[slot], key, mods, "restoring this profile's own choice");
                    else if (entry.Value == "")
                        changed |= Assign(map, slots[slot], slot == 0 ? UnityEngine.KeyCode.X : UnityEngine.KeyCode.C, Rewired.ModifierKeyFlags.None, "first launch default");
                }
                // The entry is written back even when nothing changed, so it matches the map after
                // repair and restore.
                entry.Value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
                Log("profile " + profile.fileName + " extra skill 1=" + Describe(map, slots[0]) + " 2=" + Describe(map, slots[1]));
            }
            if (changed)
            {
                // Invoking onBindingsChanged also runs Remember, which now finds this profile
                // among the checked ones.
                profile.RequestEventualSave();
                if (RoR2.InputBindingDisplayController.onBindingsChanged != null) RoR2.InputBindingDisplayController.onBindingsChanged();
            }
        }

        static void Remember(RoR2.UserProfile profile)
        {
            if (profile == null || profile.keyboardMap == null || !checkedProfiles.Contains(profile.fileName)) return;
            var map = profile.keyboardMap;
            int[] slots = Slots;
            // | is used instead of || so that both actions are repaired even when the first one
            // changed.
            if (Repair(map, slots[0]) | Repair(map, slots[1])) profile.RequestEventualSave();
            var entry = Entry(profile);
            string value = Describe(map, slots[0]) + "," + Describe(map, slots[1]);
            // The entry is written only when the description differs, and each change is logged.
            if (entry.Value != value) { entry.Value = value; Log("remembered profile " + profile.fileName + " extra skill keys " + value); }
        }
    }
}
