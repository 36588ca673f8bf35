/*
 * A modal recovery dialog with a Close button, a main choice and an optional discard choice. Show
 * checks the player and world, builds an overlay canvas and takes an input lease. Tick runs each
 * frame and re-checks that context, closes on Escape or when other UI opens, and repaints every
 * quarter second. A choice with confirmation text needs two presses, the second through the main
 * button. Close clears all static state and releases the lease, so the dialog can be rebuilt at
 * any time.
 */
using System;
using Beyond.Core;
using Beyond.Plugin.Integration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beyond.Plugin.Runtime
{
    internal static class RecoveryDialog
    {
        /// <summary>
        /// One button action. Blocked returns an empty string when the action is allowed, and
        /// otherwise the reason shown under the buttons.
        /// </summary>
        internal sealed class Choice
        {
            internal readonly string Label;
            internal readonly string Confirmation;
            internal readonly Func<string> Blocked;
            internal readonly Action Run;
            /// <summary>
            /// An empty confirmation makes the choice run on its first press.
            /// </summary>
            internal Choice(string label, Func<string> blocked, Action run, string confirmation = "")
            {
                Label = label; Blocked = blocked; Run = run; Confirmation = confirmation;
            }
        }
        private static readonly InputBlockLease InputLease = new InputBlockLease(GUIManager.BlockInput);
        private static GameObject _root, _panel;
        private static Text _title, _body, _reason;
        private static Button _recoverButton, _discardButton, _closeButton;
        private static Player _owner;
        /// <summary>
        /// Player ID and world UID taken at Show. Current closes the dialog if either changes.
        /// </summary>
        private static long _character, _world;
        /// <summary>
        /// The caller's condition. The dialog stays open only while it returns true.
        /// </summary>
        private static Func<bool> _current;
        /// <summary>
        /// _confirmation is the choice waiting for its second press. While it is set, the dialog is
        /// in confirm mode.
        /// </summary>
        private static Choice _recover, _discard, _confirmation;
        private static float _nextPaint;
        private static string _heading = "", _message = "";

        internal static bool IsOpen => _root != null && _root.activeSelf;
        internal static bool OwnsInput => IsOpen && InputLease.Held;
        internal static GameObject InputOwner => _root;

        internal static void Show(Player owner, string title, string message, Func<bool> current,
            Choice recover, Choice discard = null)
        {
            // Always tears down any earlier dialog and lease first, even when the checks below
            // then reject the new one.
            Close();
            if (owner != Player.m_localPlayer || ZNet.instance == null
                || owner.IsDead() || owner.IsTeleporting() || owner.InCutscene()) return;
            try
            {
                _owner = owner; _character = owner.GetPlayerID(); _world = ZNet.instance.GetWorldUID();
                _heading = title; _message = message; _current = current;
                _recover = recover; _discard = discard;
                // The caller's condition is tested before anything is built. If it fails, the
                // state just set is cleared again.
                if (!Current()) { Close(); return; }
                Build();
                // The lease is taken after Build succeeds. Any throw goes to the catch, whose
                // Close releases the lease.
                InputLease.Acquire();
                Paint();
                // Keyboard and gamepad focus starts on Close, not on an action.
                EventSystem.current?.SetSelectedGameObject(_closeButton.gameObject);
            }
            catch (Exception error)
            {
                // Build or paint failure leaves every choice unrun and tells the player.
                Close();
                Debug.LogWarning("Beyond recovery dialog unavailable; no recovery action was run: "
                    + error.GetType().Name);
                owner.Message(MessageHud.MessageType.Center,
                    L.Text("Recovery could not open. Your saved items and records were kept. Please send the log for help."));
            }
        }

        /// <summary>
        /// Requires the same Player object and ID, the same world, a living player who is not
        /// teleporting and not in a cutscene, and a true result from the caller's condition. A null
        /// condition counts as false.
        /// </summary>
        private static bool Current()
        {
            return _owner != null && _owner == Player.m_localPlayer
                && _owner.GetPlayerID() == _character
                && ZNet.instance != null && ZNet.instance.GetWorldUID() == _world
                && !_owner.IsDead() && !_owner.IsTeleporting() && !_owner.InCutscene()
                && _current?.Invoke() == true;
        }

        internal static void Tick()
        {
            if (!IsOpen) return;
            try
            {
                if (!Current() || Hud.IsUserHidden()) { Close(); return; }
                // Escape closes the whole dialog, even during confirmation. Only the Close button
                // steps back from confirmation.
                if (Input.GetKeyDown(KeyCode.Escape)) { MenuInput.ClosingWithEscape(); Close(); return; }
                if (MenuInput.OtherUiExcept(_root)) { Close(); return; }
                Fit();
                if (Time.unscaledTime >= _nextPaint)
                {
                    // Uses unscaled time, so Blocked reasons refresh even when the game's time
                    // scale is changed.
                    _nextPaint = Time.unscaledTime + .25f;
                    Paint();
                }
            }
            catch (Exception error)
            {
                Close();
                Debug.LogWarning("Beyond recovery dialog closed safely: " + error.GetType().Name);
            }
        }

        /// <summary>
        /// Any exception from the checks or from Paint closes the dialog without running the
        /// action.
        /// </summary>
        private static void Choose(Choice choice)
        {
            try { ChooseCore(choice); }
            catch (Exception error)
            {
                Close();
                Debug.LogWarning("Beyond recovery choice changed; no new action was admitted: " + error.GetType().Name);
            }
        }

        private static void ChooseCore(Choice choice)
        {
            // Conditions are checked again at press time, because they may have changed since the
            // last repaint.
            if (choice == null || !Current()) { Close(); return; }
            // A blocked press also cancels any pending confirmation, so the next press starts
            // over.
            if (choice.Blocked().Length != 0)
            {
                _confirmation = null;
                Paint();
                return;
            }
            // For example, pressing discard with confirmation text stores it and relabels the main
            // button. Pressing the main button then calls Choose(_confirmation), the same
            // reference, so the action runs.
            if (choice.Confirmation.Length != 0 && !ReferenceEquals(choice, _confirmation))
            {
                _confirmation = choice;
                Paint();
                EventSystem.current?.SetSelectedGameObject(_closeButton.gameObject);
                return;
            }
            // The dialog closes and releases input before Run. A throwing action then only logs
            // and shows a message.
            Close();
            try { choice.Run(); }
            catch (Exception error)
            {
                Debug.LogWarning("Beyond recovery action could not finish; originals/results retained: "
                    + error.GetType().Name);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    L.Text("Recovery could not finish. Keep your saves and recovery records, and send the log for help."));
            }
        }

        /// <summary>
        /// In confirm mode the main button shows the pending choice and the discard button is
        /// hidden. With no main choice, the button reads "Try again" and is disabled.
        /// </summary>
        private static void Paint()
        {
            if (_root == null || _title == null || _body == null || _reason == null) return;
            var confirming = _confirmation != null;
            _title.text = confirming ? L.Text("Confirm recovery choice") : L.Resolve(_heading);
            _body.text = L.Resolve(confirming ? _confirmation.Confirmation : _message);
            var choice = confirming ? _confirmation : _recover;
            var recoverBlocked = choice?.Blocked() ?? "";
            _recoverButton.GetComponentInChildren<Text>().text = choice?.Label ?? L.Text("Try again");
            _recoverButton.interactable = choice != null && recoverBlocked.Length == 0;
            _discardButton.gameObject.SetActive(!confirming && _discard != null);
            // A hidden or missing discard choice counts as unblocked, so only the main choice's
            // reason can appear.
            var discardBlocked = confirming || _discard == null ? "" : _discard.Blocked();
            _discardButton.GetComponentInChildren<Text>().text = _discard?.Label ?? "";
            _discardButton.interactable = discardBlocked.Length == 0;
            // The main choice's reason is shown first. The discard reason shows only when the main
            // choice is unblocked.
            _reason.text = L.Resolve(recoverBlocked.Length != 0 ? recoverBlocked : discardBlocked);
            _closeButton.GetComponentInChildren<Text>().text = confirming ? L.Text("Cancel") : L.Text("Close");
        }

        private static void Build()
        {
            // Fails here, before any object is created, when Jotunn has no front GUI. Show catches
            // this.
            if (GUIManager.CustomGUIFront == null) throw new InvalidOperationException();
            _root = new GameObject("Beyond recovery viewport", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            // Layer 5 is Unity's built-in UI layer.
            _root.layer = 5;
            // Lets destruction of the root by other code reset this dialog's state.
            _root.AddComponent<RecoveryDialogLifetime>();
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 2200;
            var shade = new GameObject("Recovery backdrop", typeof(RectTransform), typeof(Image)) { layer = 5 };
            shade.transform.SetParent(_root.transform, false);
            var shadeRect = shade.GetComponent<RectTransform>();
            shadeRect.anchorMin = Vector2.zero; shadeRect.anchorMax = Vector2.one; shadeRect.offsetMin = shadeRect.offsetMax = Vector2.zero;
            shade.GetComponent<Image>().color = new Color(0, 0, 0, .55f);
            _panel = new GameObject("Recovery choices", typeof(RectTransform), typeof(Image)); _panel.layer = 5;
            _panel.transform.SetParent(_root.transform, false);
            _panel.GetComponent<Image>().color = new Color(.045f, .047f, .08f, .99f);
            var outline = _panel.AddComponent<Outline>();
            outline.effectColor = new Color(.65f, .49f, .80f); outline.effectDistance = new Vector2(2, -2);
            _title = Label(28, 24, 764, 50, 30); _title.color = new Color(.88f, .73f, .43f);
            _body = Label(28, 92, 764, 235, 24);
            _reason = Label(28, 330, 764, 110, 20); _reason.color = new Color(.85f, .82f, .90f);
            // In confirm mode, Close cancels the confirmation rather than closing the dialog.
            _closeButton = Button(L.Text("Close"), 28, 452, 180, () => { if (_confirmation != null) { _confirmation = null; Paint(); } else Close(); });
            // Runs the pending confirmation if one exists, so the main button gives the second
            // press.
            _recoverButton = Button(L.Text("Try again"), 226, 452, 250, () => Choose(_confirmation ?? _recover));
            _discardButton = Button(L.Text("Discard stored item"), 494, 452, 298, () => Choose(_discard));
            Fit();
        }

        /// <summary>
        /// x and y are offsets from the panel's top-left corner, with y counted downward. Text
        /// shrinks to fit, down to 16 points.
        /// </summary>
        private static Text Label(float x, float y, float width, float height, int size)
        {
            var gui = GUIManager.Instance;
            var text = gui.CreateText("", _panel.transform, Vector2.up, Vector2.up,
                Vector2.zero, gui.AveriaSerifBold, size, Color.white, false, Color.black, width, height, false).GetComponent<Text>();
            text.alignment = TextAnchor.UpperLeft; text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 16;
            text.resizeTextMaxSize = size;
            Place(text.rectTransform, x, y, width, height);
            return text;
        }

        private static Button Button(string label, float x, float y, float width, Action run)
        {
            var gui = GUIManager.Instance;
            var button = gui.CreateButton(label, _panel.transform, Vector2.up, Vector2.up,
                Vector2.zero, width, 54).GetComponent<Button>();
            gui.ApplyButtonStyle(button, 22);
            MenuPressSound.Install(button);
            button.onClick.AddListener(() => run());
            var text = button.GetComponentInChildren<Text>();
            text.supportRichText = false;
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 16;
            text.resizeTextMaxSize = 22;
            Place((RectTransform)button.transform, x, y, width, 54);
            return button;
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchors and pivot sit at the top-left, and y is negated, so larger y places the
            // element lower.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
            rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Centres the 820×534 panel and scales it to leave 16 pixels on each side, never above 1
        /// and never below 0.1. For example, at 800×600 the scale is min(768/820, 568/534, 1),
        /// about 0.94. At 1920×1080 it stays 1.
        /// </summary>
        private static void Fit()
        {
            if (_panel == null) return;
            var rect = (RectTransform)_panel.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(820, 534);
            var scale = Mathf.Min((Screen.width - 32f) / 820f, (Screen.height - 32f) / 534f, 1f);
            rect.localScale = Vector3.one * Mathf.Max(.1f, scale);
        }

        internal static void Close()
        {
            // Fields are cleared before the root is destroyed, so the OnDestroy callback sees no
            // dialog.
            var root = _root;
            _root = _panel = null;
            _owner = null;
            _current = null;
            _confirmation = null;
            _discard = _recover = null;
            _reason = _body = _title = null;
            _closeButton = _discardButton = _recoverButton = null;
            _character = _world = 0L;
            _heading = _message = "";
            // The finally releases the input lease even if deactivating or destroying the root
            // throws.
            try
            {
                if (root != null)
                {
                    root.SetActive(false);
                    UnityEngine.Object.Destroy(root);
                }
            }
            finally { InputLease.Dispose(); }
        }

        internal static void Dispose() { Close(); }

        /// <summary>
        /// Unity's equality reports a destroyed root as null, so a root destroyed elsewhere still
        /// clears state. After Close, this call runs Close again on already-empty fields.
        /// </summary>
        internal static void ViewDestroyed()
        {
            if (_root == null) Close();
        }
    }

    /// <summary>
    /// Lives on the dialog root and reports its destruction back to RecoveryDialog.
    /// </summary>
    internal sealed class RecoveryDialogLifetime : MonoBehaviour
    {
        private void OnDestroy() { RecoveryDialog.ViewDestroyed(); }
    }
}
