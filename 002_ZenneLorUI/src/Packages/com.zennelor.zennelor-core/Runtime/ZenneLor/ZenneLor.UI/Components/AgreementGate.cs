/*
 * Walks the user through the required legal documents one modal at a time inside a host element.
 * The constructor queues the requested documents in the order of LegalDocuments.All, and Start
 * shows the modal for the head of the queue. A confirm calls the accept delegate, and only a
 * successful result dequeues the document, removes the modal and shows the next one; an empty
 * queue raises Completed. An exit click removes the current modal and raises ExitClicked but
 * leaves the queue unchanged. Biometric consent runs the age check on the entered date before
 * accepting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoVo.ZenneLor.Contracts.Common;
using VelvoVo.ZenneLor.Core.Legal;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components
{
    public sealed class AgreementGate
    {
        private readonly VisualElement _host;
        private readonly Queue<string> _remaining;
        private readonly IReadOnlyDictionary<string, string> _texts;
        private readonly Func<DateTime, Result<bool>> _checkAge;
        private readonly Func<string, Task<Result<bool>>> _accept;
        private readonly string _exitLabel;
        private VisualElement _current;

        public event Action Completed;
        public event Action ExitClicked;

        public AgreementGate(VisualElement host, IReadOnlyCollection<string> documents,
            IReadOnlyDictionary<string, string> texts, Func<DateTime, Result<bool>> checkAge,
            Func<string, Task<Result<bool>>> accept, string exitLabel)
        {
            _host = host;
            _texts = texts;
            _checkAge = checkAge;
            _accept = accept;
            _exitLabel = exitLabel;
            _remaining = new Queue<string>();
            // The order comes from LegalDocuments.All, not from the caller's collection, and a
            // requested document that All does not list is never queued.
            foreach (var doc in LegalDocuments.All)
                if (documents.Contains(doc))
                    _remaining.Enqueue(doc);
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

            // Peek, not Dequeue: the document stays at the head until acceptance succeeds, so
            // after a failed accept the same modal stays up for a retry.
            switch (_remaining.Peek())
            {
                case LegalDocuments.Eula:
                    ShowEula();
                    break;
                case LegalDocuments.BiometricConsent:
                    ShowBiometricConsent();
                    break;
                // Catches any other queued document that has no modal.
                case var unknown:
                    throw new InvalidOperationException($"No popup for the legal document '{unknown}'.");
            }
        }

        private void ShowEula()
        {
            var modal = new EulaModal(TextOf(LegalDocuments.Eula), _exitLabel);
            // The modal's own SetBusy and ShowError are passed in, so AcceptAsync reports progress
            // and errors on this modal.
            modal.Confirmed += () => AcceptAsync(LegalDocuments.Eula, modal.SetBusy, modal.ShowError);
            modal.ExitClicked += Exit;
            Show(modal);
        }

        private void ShowBiometricConsent()
        {
            var modal = new BiometricConsentModal(TextOf(LegalDocuments.BiometricConsent), _exitLabel);
            modal.Confirmed += dateOfBirth =>
            {
                // The age check runs before anything is sent to the accept delegate; a failure
                // shows its error and keeps the modal open.
                var age = _checkAge(dateOfBirth);
                if (!age.IsSuccess)
                {
                    modal.ShowError(age.Error);
                    return;
                }

                AcceptAsync(LegalDocuments.BiometricConsent, modal.SetBusy, modal.ShowError);
            };
            modal.ExitClicked += Exit;
            Show(modal);
        }

        private string TextOf(string document)
        {
            // Returns null when there is no dictionary or no entry, and the modal then shows
            // LegalTextElement.MissingMessage and keeps Confirm disabled.
            return _texts != null && _texts.TryGetValue(document, out var text) ? text : null;
        }

        private void Show(VisualElement modal)
        {
            _current = modal;
            _host.Add(modal);
        }

        /// <summary>
        /// Busy is cleared before the error is shown, because SetBusy(true) clears the status line.
        /// On success the head of the queue is the document that was just shown, so dequeuing it
        /// and calling ShowNext moves on to the next document.
        /// </summary>
        private async Task AcceptAsync(string document, Action<bool> setBusy, Action<string> showError)
        {
            setBusy(true);
            var result = await _accept(document);
            setBusy(false);
            if (!result.IsSuccess)
            {
                showError(result.Error);
                return;
            }

            _remaining.Dequeue();
            _current.RemoveFromHierarchy();
            ShowNext();
        }

        private void Exit()
        {
            // The null check covers an exit that comes after _current has already been cleared.
            _current?.RemoveFromHierarchy();
            _current = null;
            ExitClicked?.Invoke();
        }
    }
}
