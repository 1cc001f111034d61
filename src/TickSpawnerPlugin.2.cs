/*
 * BepInEx plugin whose per-frame Update runs the picker: N toggles it, arrows move the selection,
 * Enter asks the service to spawn on the highlighted character, and Escape closes it. Each frame
 * first settles pending spawns, resets state on a room change, and closes the panel when not in a
 * room, with no local character, or while menus or focused text fields block input. The selection
 * is stored as a Photon view ID, not an index, so it follows the same character when the list is
 * rebuilt and reordered. KeyboardReserved tells the Hunt prefix whether this plugin holds the
 * keyboard this frame.
 */
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TickSpawner
{
    [BepInPlugin("local.peak.tickspawner", "Tick Spawner", "0.1.1")]
    [BepInDependency("local.peak.huntmod", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class TickSpawnerPlugin : BaseUnityPlugin
    {
        internal static TickSpawnerPlugin Instance;
        private readonly List<Character> targets = new List<Character>();
        private TickPanel panel;
        private TickSpawnService service;
        /// <summary>
        /// handledFrame is the last frame this plugin consumed input; selectedView 0 means nothing
        /// is selected.
        /// </summary>
        private int handledFrame = -1, selectedView;
        private string message = "";
        private object room;
        private float noticeUntil;
        internal bool PanelOpen;
        internal static bool KeyboardReserved
        {
            get
            {
                // Also true on the frame N is pressed before this plugin's Update has run, because
                // the key is checked directly.
                return Instance != null && Instance.isActiveAndEnabled && (Instance.PanelOpen || Instance.handledFrame == Time.frameCount || (!BlockedInput() && Input.GetKeyDown(KeyCode.N)));
            }
        }
        private void Awake()
        {
            Instance = this;
            panel = new TickPanel(transform);
            service = new TickSpawnService(Notice, value => Logger.LogInfo("[tick-spawner] " + value));
            HuntKeyboardCompatibility.Install(Logger);
            Logger.LogInfo("Tick Spawner 0.1.1 ready. N / Up / Down / Enter. Uses native BugfixOnYou networking; no host requirement.");
        }
        private static bool BlockedInput()
        {
            // A missing GUIManager counts as blocked input.
            if (GUIManager.instance == null || GUIManager.InPauseMenu) return true;
            if (GUIManager.instance != null && (GUIManager.instance.windowBlockingInput || GUIManager.instance.windowShowingCursor)) return true;
            GameObject focus = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            if (focus == null) return false;
            InputField legacy = focus.GetComponent<InputField>();
            TMP_InputField modern = focus.GetComponent<TMP_InputField>();
            return (legacy != null && legacy.isFocused) || (modern != null && modern.isFocused);
        }
        private void Notice(string value)
        {
            message = value;
            noticeUntil = Time.unscaledTime + 5f;
            Logger.LogInfo("[tick-spawner] " + value);
        }
        private void Update()
        {
            // Any exception closes the panel and is logged, so a failing frame never leaves the
            // panel open.
            try { Tick(); }
            catch (System.Exception exception) { Close(); Logger.LogError("[tick-spawner] update failed: " + exception); }
        }
        private void Tick()
        {
            service.Poll();
            // A room change closes the panel and clears the selection and message.
            if (!ReferenceEquals(room, PhotonNetwork.CurrentRoom)) { room = PhotonNetwork.CurrentRoom; Close(); selectedView = 0; message = ""; }
            if (!PhotonNetwork.InRoom || Character.localCharacter == null) { Close(); panel.ShowNotice("", false); return; }
            if (BlockedInput()) { Close(); panel.ShowNotice("", false); return; }
            // Pressing N while open closes it and returns early, skipping this frame's notice
            // refresh.
            if (Input.GetKeyDown(KeyCode.N)) { handledFrame = Time.frameCount; PanelOpen = !PanelOpen; if (!PanelOpen) { Close(); return; } }
            if (PanelOpen)
            {
                handledFrame = Time.frameCount;
                if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
                Rebuild();
                // changed is true when a previously selected character is no longer listed; the
                // selection then falls back to the first entry.
                int selected = targets.FindIndex(character => character.photonView.ViewID == selectedView);
                bool changed = selectedView != 0 && selected < 0;
                if (selected < 0) selected = 0;
                if (targets.Count > 0)
                {
                    // Wraps around: selected 0 with 5 targets gives (0 + 4) % 5 = 4.
                    if (Input.GetKeyDown(KeyCode.UpArrow)) selected = (selected + targets.Count - 1) % targets.Count;
                    if (Input.GetKeyDown(KeyCode.DownArrow)) selected = (selected + 1) % targets.Count;
                    selectedView = targets[selected].photonView.ViewID;
                    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    {
                        // Enter is ignored when the selection just jumped, so the player must
                        // confirm the new target.
                        if (changed) Notice("刚才的目标已失效，请重新选择后确认");
                        else { service.Request(targets[selected]); Close(); }
                    }
                }
                else selectedView = 0;
                // The Enter branch calls Close, which clears PanelOpen, so the panel is not
                // redrawn after a request.
                if (PanelOpen) panel.Show(targets, selected);
            }
            else panel.Hide();
            // A notice stays visible for 5 seconds after Notice sets it.
            panel.ShowNotice(message, Time.unscaledTime < noticeUntil);
        }
        private void Rebuild()
        {
            targets.Clear();
            // Duplicates are skipped; the sort puts the local character first, then orders by
            // owner actor number, then by view ID.
            foreach (Character character in Character.AllCharacters)
                if (TickSpawnService.Eligible(character) && !targets.Contains(character)) targets.Add(character);
            targets.Sort((a, b) =>
            {
                bool localA = a == Character.localCharacter, localB = b == Character.localCharacter;
                if (localA != localB) return localA ? -1 : 1;
                int actor = ((MonoBehaviourPun)a).photonView.OwnerActorNr.CompareTo(((MonoBehaviourPun)b).photonView.OwnerActorNr);
                return actor == 0 ? ((MonoBehaviourPun)a).photonView.ViewID.CompareTo(((MonoBehaviourPun)b).photonView.ViewID) : actor;
            });
        }
        private void Close()
        {
            PanelOpen = false;
            if (panel != null) panel.Hide();
        }
        private void OnDisable()
        {
            Close();
            if (panel != null) panel.ShowNotice("", false);
        }
        private void OnDestroy()
        {
            Close();
            HuntKeyboardCompatibility.Remove();
            if (panel != null) panel.Dispose();
            // Only clears Instance when it still points at this plugin.
            if (Instance == this) Instance = null;
        }
    }
}
