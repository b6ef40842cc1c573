/*
 * Builds the title screen with immediate-mode GUI. Start reads one summary string per save slot,
 * and OnGUI draws a centred panel with a row per slot followed by the patch-note lines. A button
 * press sets the chosen slot, loads or starts the session, then switches to the Town scene.
 * Summaries are read once in Start, so the rows show the slots as they were when the scene opened.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuataZo
{
    /// <summary>
    /// The first scene: pick a save profile, Continue it or start a New Game there,
    /// read what changed, and set off for Town.
    /// </summary>
    public class TitleMenu : MonoBehaviour
    {
        string[] _summaries;
        GUIStyle _title, _text, _button;

        void Start()
        {
            // Sized SlotCount + 1 so slot numbers index it directly from 1; entry 0 is never
            // filled.
            _summaries = new string[SaveSystem.SlotCount + 1];
            for (int slot = 1; slot <= SaveSystem.SlotCount; slot++) _summaries[slot] = SaveSystem.Summary(slot);
        }

        void OnGUI()
        {
            // Unity only allows GUI.skin inside OnGUI, so the copied styles are built on the first
            // OnGUI call rather than in Start.
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _title.normal.textColor = new Color(1f, 0.85f, 0.35f);
                _text = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
                _text.normal.textColor = new Color(0.90f, 0.88f, 0.82f);
                _button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            }
            // Centres the 780×640 panel; on a 1920×1080 screen px = 960 - 390 = 570 and py = 540 -
            // 320 = 220.
            float pw = 780f, ph = 640f, px = Screen.width / 2f - pw / 2f, py = Screen.height / 2f - ph / 2f;
            PixelUI.DrawPanel(new Rect(px, py, pw, ph), new Color(0.11f, 0.10f, 0.09f, .99f), new Color(0.78f, 0.60f, 0.26f));
            GUILayout.BeginArea(new Rect(px + 22, py + 14, pw - 44, ph - 28));
            GUILayout.Label("◈   Q U A T A Z O   ◈", _title, GUILayout.Height(44f));
            for (int slot = 1; slot <= SaveSystem.SlotCount; slot++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"Profile {slot}   ·   {_summaries[slot] ?? "empty"}", _text, GUILayout.Width(440f), GUILayout.Height(32f));
                // A null summary means the slot is empty, so Continue is greyed out; enabled is
                // reset before New Game so that button always responds.
                GUI.enabled = _summaries[slot] != null;
                if (GUILayout.Button("Continue", _button, GUILayout.Width(140f), GUILayout.Height(32f))) Begin(slot, true);
                GUI.enabled = true;
                if (GUILayout.Button("New Game", _button, GUILayout.Width(140f), GUILayout.Height(32f))) Begin(slot, false);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(14f);
            GUILayout.Label("WHAT'S NEW", _text);
            foreach (var line in PatchNotes.Lines) GUILayout.Label(line, _text);
            GUILayout.EndArea();
        }

        void Begin(int slot, bool resume)
        {
            // Set before LoadGame or NewGame runs, so any save access during those calls uses the
            // chosen profile.
            SaveSystem.Slot = slot;
            if (resume) GameSession.Instance.LoadGame();
            else GameSession.Instance.NewGame();
            SceneManager.LoadScene("Town");
        }
    }
}
