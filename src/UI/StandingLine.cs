/*
 * Shows one rich-text line at the top centre of the HUD: a localized label, then each entry as a
 * coloured dot and its name, with grey dots between entries. Show creates the text object lazily
 * through Build, which needs the Hud root and Jotunn's GUIManager to exist. If they are missing,
 * Show does nothing and tries again on its next call. When the HUD setting is off, Show hides the
 * line instead. Last keeps the most recent string.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using SeerSpectacles.Core;

namespace SeerSpectacles.UI
{
    /// <summary>
    /// Small coloured line, top centre of the HUD: what's around the player right now,
    /// each entry a coloured dot followed by its name.
    /// </summary>
    internal static class StandingLine
    {
        /// <summary>
        /// Used in Build as a negative y offset from the top-centre anchor.
        /// </summary>
        public const float Top = 54f;                  // px below the top edge

        public static string Last { get; private set; } = "";

        private static GameObject _go;
        private static Text _text;

        public static void Show(List<(Category cat, Color color, string name)> parts)
        {
            if (!Cfg.ShowHud.Value) { Hide(); return; }
            if (_go == null && !Build()) return;
            var sb = new StringBuilder();
            sb.Append("<color=#D8D0B8>").Append(Lang.T("seer_hud_here")).Append(":</color> ");
            // An empty list shows the grey "nothing" text after the label, and the loop adds
            // nothing.
            if (parts.Count == 0)
                sb.Append("<color=#A8A090>").Append(Lang.T("seer_hud_nothing")).Append("</color>");
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0) sb.Append("<color=#A8A090>  ·  </color>");
                // ToHtmlStringRGB drops alpha, so pure red becomes FF0000 and no entry is ever
                // drawn transparent.
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(parts[i].color)).Append(">●</color> ").Append(parts[i].name);
            }
            Last = sb.ToString();
            _text.text = Last;
            if (!_go.activeSelf) _go.SetActive(true);
        }

        public static void Hide()
        {
            if (_go != null && _go.activeSelf) _go.SetActive(false);
        }

        private static bool Build()
        {
            if (Hud.instance == null || Hud.instance.m_rootObject == null || GUIManager.Instance == null) return false;
            var gui = GUIManager.Instance;
            _go = gui.CreateText("", Hud.instance.m_rootObject.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -Top), gui.AveriaSerifBold, 18,
                Color.white, true, new Color(0f, 0f, 0f, 0.9f), 1400f, 30f, false);
            _go.name = "seer_standing_line";
            _text = _go.GetComponent<Text>();
            _text.alignment = TextAnchor.MiddleCenter;
            _text.supportRichText = true;
            _text.raycastTarget = false;
            // Overflow keeps long lists on one line instead of wrapping inside the 1400-pixel
            // width.
            _text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return true;
        }
    }
}
