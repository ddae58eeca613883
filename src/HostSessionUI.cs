/*
 * Drives the host panel. It trims and caps the typed session name, shows a live length counter and
 * an optional persona placeholder, and passes the cleaned name and the friends-only choice to
 * HostSessionService.StartHostSession when the button is clicked or Enter is pressed. While
 * enabled it listens to the service's events: OnCreateStarted disables the button and shows the
 * busy overlay, OnCreateFailed or OnCreateSucceeded restores them, and OnEnteredLobby can hide the
 * panel. Validation errors go to the optional error text and clear on the next edit.
 */
using Riptide;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using Steamworks;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class HostSessionUI : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private TMP_InputField sessionNameInput;
        [SerializeField] private Toggle friendsOnlyToggle;
        [SerializeField] private Button createButton;

        [Header("Behavior")]
        [Tooltip("Trim input and cap to MaxNameLength.")]
        [SerializeField] private int maxNameLength = 32;

        [Tooltip("If true, allow empty names (service will fallback to persona). If false, require non-empty.")]
        [SerializeField] private bool allowEmptyUsesPersona = true;

        [Tooltip("If true, fill placeholder with Steam persona when field is empty (visual hint only).")]
        [SerializeField] private bool showPersonaAsPlaceholder = true;

        [Tooltip("Hide this panel after the lobby is entered.")]
        [SerializeField] private bool autoHideOnEnteredLobby = true;

        [Header("Feedback (optional)")]
        [SerializeField] private GameObject busyOverlay;
        [SerializeField] private TMP_Text errorText;
        [SerializeField] private TMP_Text charCounter;

        private HostSessionService _svc;

        void Awake()
        {
            // Reads the singleton set in the service's Awake. If none exists yet, AddComponent
            // below runs that Awake at once, which registers the new object as Instance and keeps
            // it across scene loads.
            _svc = HostSessionService.Instance;
            if (_svc == null)
            {
                // Create one if a service was never in scene
                var go = new GameObject("HostSessionService");
                _svc = go.AddComponent<HostSessionService>();
            }

            // Create can be reached three ways: the button, onSubmit, and onEndEdit with Enter
            // down this frame. If two of them fire for one press, the later TryCreate stops at the
            // interactable check, because OnCreateStarted has already disabled the button. The
            // service also ignores repeats while a request is pending.
            if (createButton) createButton.onClick.AddListener(OnClickCreate);
            if (sessionNameInput)
            {
                sessionNameInput.onValueChanged.AddListener(OnNameChanged);
                sessionNameInput.onSubmit.AddListener((_) => TryCreate());
                sessionNameInput.onEndEdit.AddListener(OnEndEditSubmit);
            }

            if (busyOverlay) busyOverlay.SetActive(false);
            if (errorText) errorText.text = "";
            UpdateCreateButtonState();
            UpdateCharCounter();
            ApplyPersonaPlaceholder();
        }

        void OnEnable()
        {
            if (_svc == null) return;
            _svc.OnCreateStarted += OnCreateStarted;
            _svc.OnCreateFailed += OnCreateDone;
            _svc.OnCreateSucceeded += OnCreateDone;
            // Hiding deactivates this object, which runs OnDisable and detaches these handlers.
            if (autoHideOnEnteredLobby) _svc.OnEnteredLobby += HideSelf;
        }

        void OnDisable()
        {
            if (_svc == null) return;
            _svc.OnCreateStarted -= OnCreateStarted;
            _svc.OnCreateFailed -= OnCreateDone;
            _svc.OnCreateSucceeded -= OnCreateDone;
            if (autoHideOnEnteredLobby) _svc.OnEnteredLobby -= HideSelf;
        }

        private void OnClickCreate()
        {
            TryCreate();
        }

        private void OnNameChanged(string _)
        {
            // Enforce max length visually while typing and update counter/UI
            if (sessionNameInput && maxNameLength > 0 && sessionNameInput.text.Length > maxNameLength)
            {
                // Example: with a cap of 32, pasting a 40-character name keeps its first 32. The
                // caret moves to the end because the old position would lie past the new length.
                sessionNameInput.text = sessionNameInput.text.Substring(0, maxNameLength);
                sessionNameInput.caretPosition = sessionNameInput.text.Length;
            }
            UpdateCharCounter();
            UpdateCreateButtonState();
            ClearError();
        }

        private void OnEndEditSubmit(string _)
        {
            // onEndEdit also fires when focus is lost, so the key check limits this path to an
            // Enter press in the same frame.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                TryCreate();
        }

        private void TryCreate()
        {
            if (createButton && !createButton.interactable) return;

            var (ok, normalized, error) = ValidateAndSanitizeName(sessionNameInput ? sessionNameInput.text : "");
            if (!ok)
            {
                ShowError(error);
                return;
            }

            bool friendsOnly = friendsOnlyToggle ? friendsOnlyToggle.isOn : true;
            _svc.StartHostSession(normalized, friendsOnly);
            // Busy overlay will be shown when service fires OnCreateStarted
        }

        /// <summary>
        /// Order matters: trim, cap, reject an empty name only when persona fallback is off, then
        /// strip interior line breaks. Example: "a", a line break and "b" becomes "ab". Stripping
        /// after the cap can leave the result shorter than the cap. An accepted empty name reaches
        /// the service, which publishes the persona name when its own fallback is on.
        /// </summary>
        private (bool ok, string normalized, string error) ValidateAndSanitizeName(string raw)
        {
            string s = raw ?? "";
            s = s.Trim(); // trim whitespace
            if (maxNameLength > 0 && s.Length > maxNameLength)
                s = s.Substring(0, maxNameLength);

            if (!allowEmptyUsesPersona && string.IsNullOrEmpty(s))
                return (false, s, "Please enter a session name.");

            // disallow new lines
            s = s.Replace("\n", "").Replace("\r", "");

            return (true, s, "");
        }

        private void OnCreateStarted()
        {
            if (createButton) createButton.interactable = false;
            if (busyOverlay) busyOverlay.SetActive(true);
        }

        /// <summary>
        /// Shared by failure and success, so either outcome re-enables the button and hides the
        /// overlay.
        /// </summary>
        private void OnCreateDone()
        {
            if (createButton) createButton.interactable = true;
            if (busyOverlay) busyOverlay.SetActive(false);
        }

        private void HideSelf()
        {
            gameObject.SetActive(false);
        }

        private void UpdateCreateButtonState()
        {
            if (!createButton) return;
            string s = sessionNameInput ? sessionNameInput.text : "";
            s = (s ?? "").Trim();
            // Besides the empty-name rule, the button stays off while the overlay is active, so
            // typing during creation cannot re-enable it. Without an overlay, only the name rule
            // applies.
            bool ok = true;
            if (!allowEmptyUsesPersona && string.IsNullOrEmpty(s))
                ok = false;
            if (busyOverlay && busyOverlay.activeSelf) ok = false; // still busy creating
            createButton.interactable = ok;
        }

        private void UpdateCharCounter()
        {
            if (!charCounter || !sessionNameInput) return;
            if (maxNameLength <= 0) { charCounter.text = ""; return; }
            // Counts the raw field text, spaces included: "Ab " with a cap of 32 shows 3/32.
            charCounter.text = $"{sessionNameInput.text.Length}/{maxNameLength}";
        }

        private void ApplyPersonaPlaceholder()
        {
            if (showPersonaAsPlaceholder && sessionNameInput && string.IsNullOrEmpty(sessionNameInput.text))
            {
                string persona = "";
                // Runs once from Awake and only sets the placeholder, so the field stays empty and
                // the service still resolves the name. If the Steam call throws, a fixed text is
                // shown instead.
                try { persona = SteamFriends.GetPersonaName(); } catch { persona = "My Session"; }
                sessionNameInput.placeholder.GetComponent<TMP_Text>().text = persona;
            }
        }

        private void ShowError(string msg)
        {
            if (errorText) errorText.text = msg ?? "";
        }

        private void ClearError()
        {
            if (errorText && !string.IsNullOrEmpty(errorText.text))
                errorText.text = "";
        }
    }
}
