/*
 * Two Unity components: one reports its viewport's destruction to QuestPreviewView, the other
 * holds quest state read at pointer-down until Take.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Beyond.Plugin.Runtime
{

    internal sealed class QuestPreviewViewportLifetime : MonoBehaviour
    {
        private void OnDestroy()
        {
            QuestPreviewView.ViewportDestroyed(this);
        }
    }

    internal sealed class QuestRetainedClickCapture : MonoBehaviour, IPointerDownHandler, IDeselectHandler
    {
        internal Func<QuestRetainedState>? Read;
        private QuestRetainedState? _pressed;

        public void OnPointerDown(PointerEventData eventData)
        {
            _pressed = Read?.Invoke();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _pressed = null;
        }

        internal QuestRetainedState? Take()
        {
            // Falls back to a fresh read when no press was captured or a deselect cleared it;
            // clearing makes each capture usable once.
            QuestRetainedState? captured = _pressed ?? Read?.Invoke();
            _pressed = null;
            return captured?.Copy();
        }
    }
}
