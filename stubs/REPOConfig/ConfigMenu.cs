// Stand-in for REPOConfig: a page of MenuLib controls for a plug-in's config entries, grouped by section.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace REPOConfig
{
    public static partial class ConfigMenu
    {
        // Host side: opens the config page of a loaded plug-in.
        public static REPOPopupPage OpenModPage(PluginInfo plugin)
        {
            var page = MenuAPI.CreateREPOPopupPage(plugin.Metadata.Name, REPOPopupPage.PresetSide.Right, false, true, 5f);
            CreateModEntries(page, plugin.Instance.Config.Select(pair => pair.Value).ToArray());
            page.OpenPage(false);
            return page;
        }

        private static void CreateModEntries(REPOPopupPage page, ConfigEntryBase[] configEntries)
        {
            var refreshes = new List<Action>();
            page.AddElement(parent => MenuAPI.CreateREPOButton("Reset To Default", () =>
            {
                foreach (var entry in configEntries) entry.BoxedValue = entry.DefaultValue;
                foreach (var refresh in refreshes) refresh();
            }, parent, new Vector2(0f, -200f)));

            foreach (var section in configEntries.GroupBy(entry => entry.Definition.Section))
            {
                page.AddElementToScrollView(parent => MenuAPI.CreateREPOLabel(section.Key, parent).rectTransform, 10f);
                foreach (var entry in section)
                    page.AddElementToScrollView(parent => CreateControl(entry, parent, refreshes));
            }
        }

        // A toggle for a bool, a slider for a ranged number or a list of choices, a text field for anything else.
        private static RectTransform CreateControl(ConfigEntryBase entry, Transform parent, List<Action> refreshes)
        {
            string name = entry.Definition.Key;
            string description = entry.Description.Description;
            switch (entry.BoxedValue)
            {
                case bool state:
                {
                    var toggle = MenuAPI.CreateREPOToggle(name, value => entry.BoxedValue = value, parent, Vector2.zero, "ON", "OFF", state);
                    refreshes.Add(() => toggle.SetState((bool)entry.BoxedValue, false));
                    return toggle.rectTransform;
                }
                case int number when entry.Description.AcceptableValues is AcceptableValueRange<int> range:
                {
                    var slider = MenuAPI.CreateREPOSlider(name, description, (int value) => entry.BoxedValue = value, parent, Vector2.zero,
                        range.MinValue, range.MaxValue, number);
                    refreshes.Add(() => slider.SetValue((int)entry.BoxedValue, false));
                    return slider.rectTransform;
                }
                case float number when entry.Description.AcceptableValues is AcceptableValueRange<float> range:
                {
                    var slider = MenuAPI.CreateREPOSlider(name, description, (float value) => entry.BoxedValue = value, parent, Vector2.zero,
                        range.MinValue, range.MaxValue, 2, number);
                    refreshes.Add(() => slider.SetValue((float)entry.BoxedValue, false));
                    return slider.rectTransform;
                }
                case string text when entry.Description.AcceptableValues is AcceptableValueList<string> list:
                {
                    var options = list.AcceptableValues;
                    var slider = MenuAPI.CreateREPOSlider(name, description, (string value) => entry.BoxedValue = value, parent, options, text);
                    refreshes.Add(() => slider.SetValue(Math.Max(0, Array.IndexOf(options, (string)entry.BoxedValue)), false));
                    return slider.rectTransform;
                }
                default:
                {
                    var input = MenuAPI.CreateREPOInputField(name, entry.SetSerializedValue, parent, Vector2.zero, true, string.Empty,
                        entry.GetSerializedValue());
                    refreshes.Add(() => input.inputStringSystem.SetValue(entry.GetSerializedValue(), false));
                    return input.rectTransform;
                }
            }
        }
    }
}
