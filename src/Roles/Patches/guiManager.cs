using UnityEngine;

namespace SynoRio.Roles.Patches
{
    /// <summary>
    /// The local player's screen overlay and the Mage's mana and spell keys. SynoRioPlugin creates
    /// one on the first scene load and keeps it across scenes.
    /// </summary>
    public class guiManager : MonoBehaviour
    {
        private const string ManaUpgradeId = "ManaRegeneration";
        private const int HealCloudCost = 1;
        private const int RestoreStaminaCost = 3;
        private const int GodzillaCost = 1;
        private const int ZeroGravityCost = 4;
        private const int ShallNotPassCost = 5;

        internal static bool isMage;
        internal static int aviableMana;
        /// <summary>
        /// The local player's Mana Regeneration level, set by SynoRioPlugin.Update_ManaRegeneration.
        /// </summary>
        internal static int manaRegenRate;

        /// <summary>
        /// The same font as SynoRioPlugin.newFont: either name sets and reads it.
        /// </summary>
        internal static Font? customFont
        {
            get => SynoRioPlugin.newFont;
            set => SynoRioPlugin.newFont = value;
        }

        /// <summary>
        /// The role overlay, written by ClassManager.RefreshRoleText.
        /// </summary>
        internal string text = "";
        internal Color color = Color.cyan;
        /// <summary>
        /// Whether the overlay is up. Set on role assignment from ShowGUIAtStart and flipped by
        /// ToggleKey.
        /// </summary>
        internal bool shown;
        private bool showSpells;
        private int manaTicks;
        private bool gamblerHudShown;

        private static int MaxMana => LobbySettings.Read(SynoRioPlugin.Settings.MageMaxMana!);

        /// <summary>
        /// Physics ticks per regenerated mana point, the interval the map stats show: the base
        /// seconds shortened by the Mana Regeneration percentage (at most 100), never under one
        /// tick. With 2 s, a 25% reduction and a 0.02 s step that is 75 ticks.
        /// </summary>
        internal static int ManaRegenTicks(float reduction) =>
            Mathf.Max(1, Mathf.RoundToInt(RoleTuning.MageRegenSeconds.Value *
                (1f - Mathf.Min(100f, reduction) / 100f) / Time.fixedDeltaTime));

        internal bool SpendHealCloudMana() => Spend(HealCloudCost);
        internal bool SpendGodzillaMana() => Spend(GodzillaCost);
        internal bool SpendZeroGravityMana() => Spend(ZeroGravityCost);
        internal bool SpendShallNotPassMana() => Spend(ShallNotPassCost);

        /// <summary>
        /// Takes a staff cast's cost now; RefundStaffMana gives it back if the cast does not fire.
        /// </summary>
        internal bool ReserveStaffMana(int cost) => Spend(cost);

        internal void RefundStaffMana(int amount)
        {
            aviableMana = Mathf.Min(MaxMana, aviableMana + amount);
        }

        private static bool Spend(int cost)
        {
            if (aviableMana < cost) return false;
            aviableMana -= cost;
            return true;
        }

        /// <summary>
        /// Places the Mage's mana: beside the stamina UI as ManaHelper.val2, or at the top of the
        /// screen (drawn in OnGUI), as MageTopManaTop says. Nothing shows for other roles or
        /// outside a level.
        /// </summary>
        internal void UpdateManaDisplay()
        {
            bool beside = isMage && RoleGameplayRelay.InPlay && !SynoRioPlugin.Settings.MageTopManaTop;
            ManaHelper.Show(beside, aviableMana, MaxMana);
        }

        private void Update()
        {
            SynoRioConfig settings = SynoRioPlugin.Settings;
            PlayerController controller = PlayerController.instance;
            bool input = InputAllowed(controller);
            if (input && Input.GetKeyDown(settings.ToggleKey!.Value)) shown = !shown;
            UpdateManaDisplay();
            if (!isMage)
            {
                showSpells = false;
                return;
            }
            if (input && Input.GetKeyDown(settings.ShowSpellsKey!.Value)) showSpells = !showSpells;

            PlayerAvatar player = PlayerAvatar.instance;
            RoleGameplayRelay? relay = player != null ? player.GetComponent<RoleGameplayRelay>() : null;
            if (relay == null) return;
            // Healing is held: releasing the key, or input being taken away, stops the cloud.
            relay.UpdateMageHealing(input && Input.GetKey(settings.HealKey!.Value));
            if (!input) return;
            if (Input.GetKeyDown(settings.StaminaKey!.Value)) RestoreStamina(player, controller);
            if (Input.GetKeyDown(settings.JumpKey!.Value)) relay.RequestMageZeroGravity();
            if (Input.GetKeyDown(settings.ShallNotPassKey!.Value)) relay.RequestMageShout();
        }

        /// <summary>
        /// Keys are ignored while input is disabled, chat or a text field takes typing, a menu page
        /// is open or the map is up.
        /// </summary>
        private static bool InputAllowed(PlayerController controller) =>
            controller != null && controller.InputDisableTimer <= 0f
            && GameDirector.instance != null && !GameDirector.instance.DisableInput
            && (ChatManager.instance == null || !ChatManager.instance.chatActive)
            && (MenuManager.instance == null
                || (!MenuManager.instance.textInputActive && MenuManager.instance.currentMenuPage == null))
            && (Map.Instance == null || !Map.Instance.Active);

        /// <summary>
        /// Fills stamina for 3 mana. As the ability HUD shows, it is offered only to a living Mage
        /// in play whose stamina is not full.
        /// </summary>
        private void RestoreStamina(PlayerAvatar player, PlayerController controller)
        {
            if (!RoleGameplayRelay.Alive(player) || !RoleGameplayRelay.HasAssignedRole(player, RoleId.Mage) ||
                controller.EnergyCurrent >= controller.EnergyStart || !Spend(RestoreStaminaCost)) return;
            controller.EnergyCurrent = controller.EnergyStart;
            RoleGameplayRelay.PlayCueFromOwner(player, RoleCue.Restore);
        }

        private void FixedUpdate()
        {
            // One mana point per interval while a Mage is in a level, up to the maximum. A full
            // pool does not bank ticks.
            int maximum = isMage && RoleGameplayRelay.InPlay ? MaxMana : 0;
            if (maximum == 0 || aviableMana >= maximum)
            {
                if (maximum > 0) aviableMana = maximum;
                manaTicks = 0;
                return;
            }
            float reduction = RoleUpgradeSettings.BaseAmount(ManaUpgradeId) +
                manaRegenRate * RoleUpgradeSettings.Gain(ManaUpgradeId);
            if (++manaTicks < ManaRegenTicks(reduction)) return;
            manaTicks = 0;
            aviableMana++;
        }

        private void OnGUI()
        {
            // The Gambler's die and the dead Reaper's lines are drawn for every role.
            DrawGamblerRolls();
            RoleStaminaHud.DrawDeadReaper();
            // The labels below only need drawing on Repaint; the other IMGUI passes skip them.
            if (Event.current.type != EventType.Repaint) return;
            // The same scale as the other IMGUI text: 1.2 at 1080 px, held to 0.75..1.6.
            float scale = Mathf.Clamp(Screen.height / 900f, 0.75f, 1.6f);
            bool map = Map.Instance != null && Map.Instance.Active;
            if (shown && !map && !string.IsNullOrEmpty(text)) DrawOverlay(scale);
            if (!isMage || !RoleGameplayRelay.InPlay) return;
            if (showSpells && !map) DrawSpells(scale);
            if (SynoRioPlugin.Settings.MageTopManaTop && !map) DrawTopMana(scale);
        }

        private void DrawOverlay(float scale)
        {
            float width = Mathf.Min(520f * scale, Screen.width * 0.45f);
            var panel = new Rect(16f * scale, Screen.height * 0.18f, width, Screen.height * 0.64f);
            Fill(panel, new Color(0f, 0f, 0f, 0.55f));
            var style = new GUIStyle
            {
                font = ModLocalization.GuiFont,
                fontSize = Mathf.RoundToInt(15f * scale),
                richText = true,
                wordWrap = true,
                clipping = TextClipping.Clip
            };
            style.normal.textColor = color;
            float margin = 10f * scale;
            GUI.Label(new Rect(panel.x + margin, panel.y + margin, panel.width - 2f * margin,
                panel.height - 2f * margin), text, style);
        }

        private static void DrawSpells(float scale)
        {
            SynoRioConfig settings = SynoRioPlugin.Settings;
            string tick = ModLocalization.Text(" / tick", " / тик");
            string text = "<b>" + ModLocalization.Text("Spells (mana)", "Заклинания (мана)") + "</b>\n"
                + Spell(settings.HealKey!.Value, "Healing Cloud", "Лечебное облако", HealCloudCost + tick)
                + Spell(settings.StaminaKey!.Value, "Restore Stamina", "Восстановить выносливость", RestoreStaminaCost.ToString())
                + Spell(settings.GodzillaKey!.Value, "Godzilla Beam", "Луч Годзиллы", GodzillaCost + tick)
                + Spell(settings.JumpKey!.Value, "Zero Gravity", "Невесомость", ZeroGravityCost.ToString())
                + Spell(settings.ShallNotPassKey!.Value, "You Shall Not Pass!", "Ты не пройдешь!", ShallNotPassCost.ToString())
                + ModLocalization.Text("Shop staff", "Посох из магазина") + " — " + RoleUpgradeSettings.MageStaffManaCost;
            float width = Mathf.Min(360f * scale, Screen.width * 0.4f);
            var panel = new Rect(Screen.width - width - 16f * scale, Screen.height * 0.3f, width, 180f * scale);
            Fill(panel, new Color(0f, 0f, 0f, 0.55f));
            var style = new GUIStyle
            {
                font = ModLocalization.GuiFont,
                fontSize = Mathf.RoundToInt(15f * scale),
                richText = true,
                wordWrap = true
            };
            style.normal.textColor = ManaHelper.ManaColor;
            float margin = 10f * scale;
            GUI.Label(new Rect(panel.x + margin, panel.y + margin, panel.width - 2f * margin,
                panel.height - 2f * margin), text, style);
        }

        /// <summary>
        /// One line of the spell list, for example "[H] Healing Cloud — 1 / tick", with the key in
        /// the key colour the role texts use.
        /// </summary>
        private static string Spell(KeyCode key, string english, string russian, string cost) =>
            "<color=" + RoleInfoFormatting.KeyColor + ">[" + ModLocalization.Key(key) + "]</color> " +
            ModLocalization.Text(english, russian) + " — " + cost + "\n";

        private static void DrawTopMana(float scale)
        {
            var style = new GUIStyle
            {
                font = ModLocalization.GuiFont,
                fontSize = Mathf.RoundToInt(22f * scale),
                alignment = TextAnchor.UpperCenter
            };
            style.normal.textColor = ManaHelper.ManaColor;
            GUI.Label(new Rect(0f, 8f * scale, Screen.width, 40f * scale), ManaHelper.Text(aviableMana, MaxMana), style);
        }

        /// <summary>
        /// One panel per player whose die roll is showing, stacked from the top: the local player's
        /// without a name, the others' with theirs. Once none shows, the die renders are freed.
        /// </summary>
        private void DrawGamblerRolls()
        {
            int panel = 0;
            if (RoleGameplayRelay.InPlay)
            {
                foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                {
                    RoleGameplayRelay? relay = player != null ? player.GetComponent<RoleGameplayRelay>() : null;
                    if (relay == null || !relay.TryGetGamblerHud(out int face, out GamblerRoll result, out int reward,
                            out float elapsed, out bool revealed)) continue;
                    GamblerRollHud.Draw(face, result, reward, elapsed, relay.GamblerHudTimeSinceReveal, revealed,
                        player.isLocal ? null : player.playerName, panel++);
                }
            }
            if (panel > 0)
            {
                gamblerHudShown = true;
            }
            else if (gamblerHudShown && Event.current.type == EventType.Repaint)
            {
                gamblerHudShown = false;
                GamblerRollHud.Release();
            }
        }

        private static void Fill(Rect rect, Color fill)
        {
            Color previous = GUI.color;
            GUI.color = fill;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}
