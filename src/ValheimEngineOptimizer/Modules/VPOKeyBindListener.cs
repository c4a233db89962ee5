/*
 * Captures the next key the player presses and writes it into a BepInEx config entry, showing
 * progress on a UI button label. StartListening stores the entry, label and callback, and makes
 * this instance the single static ActiveListener, cancelling any other. Update polls Input and
 * OnGUI reads IMGUI key events; both ignore the first 0.08 seconds and treat Escape as cancel.
 * Whichever path sees a key first calls ApplyKey, which clears the listening flag so the other
 * path stops. OnDisable cancels a listen left unfinished.
 */
using System;
using UnityEngine;
using BepInEx.Configuration;
using UI = UnityEngine.UI;

namespace ValheimEngineOptimizer.Modules
{
    public class VPOKeyBindListener : MonoBehaviour
    {
        /// <summary>
        /// Holds at most one listener; it is cleared only while it still points to this instance,
        /// so a newer listener is never cleared by an older one.
        /// </summary>
        public static VPOKeyBindListener ActiveListener { get; private set; }

        private ConfigEntryBase _entry;
        private UI.Text _text;
        private Action _onFinished;
        private bool _isListening;
        private float _startTime;

        public void StartListening(ConfigEntryBase entry, UI.Text buttonText, Action onFinished)
        {
            if (ActiveListener != null && ActiveListener != this)
            {
                ActiveListener.CancelListening();
            }

            _entry = entry;
            _text = buttonText;
            _onFinished = onFinished;
            _isListening = true;
            // Unscaled time keeps the delay running even when Time.timeScale is zero.
            _startTime = Time.unscaledTime;
            ActiveListener = this;

            _text.text = LocalizationHelper.T("[ PRESS ANY KEY ]", "[ НАЖМИТЕ КЛАВИШУ ]", "[ НАТИСНІТЬ КЛАВІШУ ]", "[ PULSA UNA TECLA ]");
            _text.color = new Color(1f, 0.85f, 0.2f);
        }

        public void CancelListening()
        {
            _isListening = false;
            if (ActiveListener == this)
            {
                ActiveListener = null;
            }

            if (_text != null && _entry != null)
            {
                // Restores the label to the entry's current value in upper case, or NONE when that
                // value is null.
                _text.text = _entry.BoxedValue?.ToString().ToUpper() ?? "NONE";
                _text.color = Color.white;
            }
        }

        private void Update()
        {
            if (!_isListening) return;
            // The short delay stops the key or click that started listening from being bound at
            // once.
            if (Time.unscaledTime - _startTime < 0.08f) return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CancelListening();
                return;
            }

            if (Input.anyKeyDown)
            {
                // Walks every KeyCode value and binds the first one that is down this frame; the
                // left mouse button is never bound on this path.
                foreach (KeyCode kcode in Enum.GetValues(typeof(KeyCode)))
                {
                    if (kcode == KeyCode.None || kcode == KeyCode.Mouse0) continue;
                    if (Input.GetKeyDown(kcode))
                    {
                        ApplyKey(kcode);
                        break;
                    }
                }
            }
        }

        private void OnGUI()
        {
            // The same start-up delay as Update, so the key that started listening is not bound.
            if (!_isListening || Time.unscaledTime - _startTime < 0.08f) return;

            Event e = Event.current;
            if (e != null && e.isKey)
            {
                if (e.type == EventType.KeyDown)
                {
                    if (e.keyCode == KeyCode.Escape)
                    {
                        CancelListening();
                        return;
                    }
                    if (e.keyCode != KeyCode.None)
                    {
                        // ApplyKey ends listening, so Update or a later OnGUI event returns early
                        // and the key is applied once.
                        ApplyKey(e.keyCode);
                    }
                }
            }
        }

        private void ApplyKey(KeyCode key)
        {
            // Relies on StartListening having set _entry; the KeyCode is stored boxed.
            _entry.BoxedValue = key;
            _isListening = false;
            if (ActiveListener == this)
            {
                ActiveListener = null;
            }

            if (_text != null)
            {
                _text.text = key.ToString().ToUpper();
                _text.color = Color.white;
            }

            // The callback runs only after a key is bound, never on cancel.
            _onFinished?.Invoke();
        }

        private void OnDisable()
        {
            // Restores the label and releases ActiveListener if the object is disabled mid-listen.
            if (_isListening)
            {
                CancelListening();
            }
        }
    }
}
