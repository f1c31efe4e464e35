using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LeastCount.View
{
    // Drag-to-reorder for one card in a row. The dragged card follows the pointer; the
    // others ease aside to leave a gap where it would land. On release it eases into that
    // slot, and the move is reported once it has arrived.
    public sealed class RelicDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public int Index;                     // This card's position in the row
        public Vector2 Home;                  // This card's slot in the row
        public List<RelicDrag> Row;           // Every card of the row, in order, self included
        public Func<bool> CanDrag;            // Asked when a drag starts
        public Action<int, int> OnMove;       // (Index, to): reported once a moved card has settled

        RectTransform rt;
        Vector2 target;                       // Where this card is heading — its Home, or a drop
        bool dragging, settling;
        int landing;                          // Where the grab will drop to, while settling

        void Awake() { rt = (RectTransform)transform; }

        // Set a card's resting slot and put it there at once.
        public void Place(Vector2 home) { Home = target = home; if (rt == null) rt = (RectTransform)transform; rt.anchoredPosition = home; }

        void Update()
        {
            // While held, the pointer owns the position; easing here would pull the card back
            // every frame.
            if (dragging) return;
            // Every card eases toward its target; a released card reports its move once it
            // has arrived, and the row then heads back to its homes.
            float t = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
            // Frame-rate independent easing on unscaled time, so it still runs while the game is
            // paused. At 60 fps t is about 0.26, so each frame closes roughly a quarter of the
            // remaining gap.
            rt.anchoredPosition = Vector2.Lerp(rt.anchoredPosition, target, t);
            if (!settling) return;
            if ((rt.anchoredPosition - target).sqrMagnitude < 1f)
            {
                settling = false;
                // Snapped into place, since easing alone never quite arrives.
                rt.anchoredPosition = target;
                // A card dropped back on its own slot reports nothing.
                if (landing != Index) OnMove?.Invoke(Index, landing);
                // Homes are read after OnMove, so any homes the handler reassigns are the ones the
                // row eases to.
                foreach (var c in Row) if (c != null) c.target = c.Home;
            }
        }

        // Which slot a card at this x belongs in — the nearest home along the row.
        int SlotAt(float x)
        {
            // Ties go to the lower slot. Only x counts, so the row is taken to be horizontal.
            int best = 0;
            for (int s = 1; s < Row.Count; s++)
                if (Mathf.Abs(Row[s].Home.x - x) < Mathf.Abs(Row[best].Home.x - x)) best = s;
            return best;
        }

        // Part the row around a drag: the card landing in this slot, and the ones that
        // close over the vacated one, all ease across; the rest stay where they are.
        void MakeRoom(int to)
        {
            foreach (var c in Row)
            {
                if (c == this) continue;
                int i = c.Index;
                // Moving right, say from 1 to 3: cards 2 and 3 step back to homes 1 and 2. Moving
                // left, the cards from slot to up to the one before Index step forward one.
                if (Index < to && i > Index && i <= to) i--;
                else if (to < Index && i >= to && i < Index) i++;
                c.target = Row[i].Home;
            }
        }

        public void OnBeginDrag(PointerEventData e)
        {
            // Refused while settling, so a new grab can't start before the last move has been
            // reported.
            if (CanDrag == null || !CanDrag() || settling || Row == null) return;
            dragging = true;
            transform.SetAsLastSibling();
            Tooltip.Hide();
        }

        public void OnDrag(PointerEventData e)
        {
            // Drag events still arrive after a refused begin.
            if (!dragging) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)rt.parent,
                e.position, e.pressEventCamera, out var p);
            // The card follows the pointer across only, lifted slightly off its slot.
            rt.anchoredPosition = new Vector2(p.x, Home.y + 6f);
            MakeRoom(SlotAt(p.x));
        }

        public void OnEndDrag(PointerEventData e)
        {
            if (!dragging) return;
            dragging = false;
            landing = SlotAt(rt.anchoredPosition.x);
            MakeRoom(landing);              // The row is already showing its result in target
            // Set after MakeRoom, which leaves this card's own target alone.
            target = Row[landing].Home;
            settling = true;                // Held here until it has eased the last of the way
        }
    }
}
