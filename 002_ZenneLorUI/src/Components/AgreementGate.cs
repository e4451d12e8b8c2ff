/*
 * Walks the user through the legal documents they must accept, showing one modal at a time on a
 * host element. The constructor builds a queue in the order of LegalDocuments.All, keeping only
 * those named in the given collection, and Start shows the document at its head. A document leaves
 * the queue only after the accept callback succeeds; its modal is then removed and the next one is
 * shown, until an empty queue raises Completed. Exit from any modal removes it and raises
 * ExitClicked without changing the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Core.Localization;
using VelvoVo.ZenneLor.Core.Legal;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    /// <summary>
    /// Shows the required legal popups, one at a time, in the canonical order.
    /// Raises <see cref="Completed"/> once every required document is accepted.
    /// </summary>
    public sealed class AgreementGate
    {
        private readonly VisualElement _host;
        private readonly LanguageStore _languageStore;
        /// <summary>
        /// Pending documents; the head is the one on screen, and it is dequeued only after its
        /// acceptance succeeds.
        /// </summary>
        private readonly Queue<string> _remaining;
        private readonly IReadOnlyDictionary<string, string> _texts;
        private readonly Func<DateTime, Result<bool>> _checkAge;
        private readonly Func<string, Task<Result<bool>>> _accept;
        private readonly string _exitLabel;
        /// <summary>
        /// Modal currently attached to the host, or null after completion or exit; AcceptAsync and
        /// Exit detach it through this field.
        /// </summary>
        private VisualElement _current;

        public event Action Completed;

        public event Action ExitClicked;

        public AgreementGate(
            VisualElement host,
            LanguageStore languageStore,
            IReadOnlyCollection<string> documents,
            IReadOnlyDictionary<string, string> texts,
            Func<DateTime, Result<bool>> checkAge,
            Func<string, Task<Result<bool>>> accept,
            string exitLabel)
        {
            _host = host;
            _languageStore = languageStore;
            _texts = texts;
            _checkAge = checkAge;
            _accept = accept;
            _exitLabel = exitLabel;
            _remaining = new Queue<string>();
            // Iterating LegalDocuments.All rather than documents fixes the display order and drops
            // duplicates and names not in All; e.g. if All lists Eula first, documents
            // {BiometricConsent, Eula} still shows Eula first.
            foreach (var document in LegalDocuments.All)
            {
                if (documents.Contains(document)) _remaining.Enqueue(document);
            }
        }

        public void Start()
        {
            ShowNext();
        }

        private void ShowNext()
        {
            if (_remaining.Count == 0)
            {
                _current = null;
                Completed?.Invoke();
                return;
            }

            // Peek, not Dequeue, so a failed acceptance leaves the same document at the head for a
            // retry.
            switch (_remaining.Peek())
            {
                case LegalDocuments.Eula:
                    ShowEula();
                    return;
                case LegalDocuments.BiometricConsent:
                    ShowBiometricConsent();
                    return;
                default:
                    throw new InvalidOperationException($"No popup for the legal document '{_remaining.Peek()}'.");
            }
        }

        private void ShowEula()
        {
            var modal = new EulaModal(_languageStore, TextOf(LegalDocuments.Eula), _exitLabel);
            modal.Confirmed += () => AcceptAsync(LegalDocuments.Eula, modal.SetBusy, modal.ShowError);
            modal.ExitClicked += Exit;
            Show(modal);
        }

        private void ShowBiometricConsent()
        {
            var modal = new BiometricConsentModal(
                _languageStore, TextOf(LegalDocuments.BiometricConsent), _exitLabel);
            modal.Confirmed += dateOfBirth =>
            {
                // The age check runs before any acceptance call; a failing result keeps the modal
                // open with the translated error.
                var ageResult = _checkAge(dateOfBirth);
                if (!ageResult.IsSuccess)
                {
                    modal.ShowError(_languageStore.Translate(ageResult.Error));
                    return;
                }

                AcceptAsync(LegalDocuments.BiometricConsent, modal.SetBusy, modal.ShowError);
            };
            modal.ExitClicked += Exit;
            Show(modal);
        }

        private string TextOf(string document)
        {
            // Yields null when no text map was given or it lacks the document.
            return _texts != null && _texts.TryGetValue(document, out var text) ? text : null;
        }

        private void Show(VisualElement modal)
        {
            _current = modal;
            _host.Add(modal);
        }

        private async Task AcceptAsync(string document, Action<bool> setBusy, Action<string> showError)
        {
            setBusy(true);
            var result = await _accept(document);
            // Busy state is cleared before the result is checked, so the modal is usable again
            // after a failure.
            setBusy(false);
            if (!result.IsSuccess)
            {
                showError(_languageStore.Translate(result.Error));
                return;
            }

            // Dequeue before ShowNext so the next call sees the following document or an empty
            // queue.
            _remaining.Dequeue();
            _current.RemoveFromHierarchy();
            ShowNext();
        }

        private void Exit()
        {
            _current?.RemoveFromHierarchy();
            _current = null;
            ExitClicked?.Invoke();
        }
    }
}
