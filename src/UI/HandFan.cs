/*
 * Lays out hand cards in a fan along the bottom of a control and raises the hovered card.
 * LayoutCards computes each card's rest pose. It runs from _Process whenever laidOut is cleared or
 * the control's size changes; AddCard, ClearCards and Reflow clear laidOut instead of laying out
 * directly. Each frame _Process reads the hovered card from the viewport and eases every card's
 * position, scale, rotation and alpha toward either its rest pose or an enlarged, upright raised
 * pose. HandFanCard._HasPoint routes pointer tests through CardAt, so hit areas follow rest poses
 * rather than animated transforms, and PresentationLocked disables both hit-testing and hover.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace SealedGauntlet.UI
{
    /// <summary>A fixed 1.3x hover card whose pointer hit area follows its transformed rest pose.</summary>
    public partial class HandFanCard : TooltipButton
    {
        internal Transform2D RestTransform;
        internal Vector2 RestPosition;
        internal float RestAngle;
        StyleBox restingDisabledFrame;

        /// <summary>Resolves the current input/draw lock immediately by swapping the disabled frame.</summary>
        public void SetPresentationLock(bool locked, bool unavailable)
        {
            // When locked, an available card shows its normal frame as the disabled one and an
            // unavailable card shows the saved disabled frame; unlocking restores the saved frame
            // and does nothing if none was saved.
            if (locked)
            {
                // Captured only once, because after the first override GetThemeStylebox would
                // return that override instead of the theme's frame.
                restingDisabledFrame ??= GetThemeStylebox("disabled");
                AddThemeStyleboxOverride("disabled", unavailable ? restingDisabledFrame : GetThemeStylebox("normal"));
            }
            else if (restingDisabledFrame is not null)
            {
                AddThemeStyleboxOverride("disabled", restingDisabledFrame);
                restingDisabledFrame = null;
            }
        }

        public override bool _HasPoint(Vector2 point)
        {
            // The point is converted into the fan's space, and the card claims it only if it is
            // the topmost card there, so overlapping neighbours never both respond.
            return GetParent() is HandFan fan && fan.CardAt(GetTransform() * point) == this;
        }
    }

    /// <summary>A deterministic spread/raise presentation of hand cards.</summary>
    public partial class HandFan : Control
    {
        public static readonly Vector2 CardSize = new(190f, 244f);
        public const float HoverScale = 1.3f;
        public static bool ReducedMotion { get; set; }
        public HandFanCard HoveredCard { get; private set; }
        readonly List<HandFanCard> cards = new();
        public IReadOnlyList<HandFanCard> Cards => cards;
        public bool PresentationLocked { get; set; }
        Vector2 layoutSize;
        bool laidOut;
        bool animateLayout;

        public HandFan()
        {
            Name = "HandFan";
            CustomMinimumSize = new Vector2(0f, 282f);
            // The fan ignores the pointer so that only its cards receive it.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public void AddCard(HandFanCard card, bool animate = false)
        {
            cards.Add(card);
            card.Size = CardSize;
            card.PivotOffset = CardSize / 2f;
            AddChild(card);
            if (animate)
            {
                // An animated card starts transparent, right of centre at the bottom, and _Process
                // slides and fades it to its rest pose.
                card.Position = new Vector2(Size.X * 0.65f, Math.Max(0f, Size.Y - CardSize.Y));
                card.Modulate = new Color(1f, 1f, 1f, 0f);
                animateLayout = true;
            }

            laidOut = false;
        }

        public void DetachCard(HandFanCard card)
        {
            cards.Remove(card);
            RemoveChild(card);
            HoveredCard = null;
        }

        public void ClearCards()
        {
            foreach (var card in cards)
            {
                // Removed from the parent before QueueFree so the cards leave the tree at once.
                card.GetParent()?.RemoveChild(card);
                card.QueueFree();
            }

            cards.Clear();
            HoveredCard = null;
            laidOut = false;
        }

        public void Reflow(bool immediate = false)
        {
            animateLayout = !immediate;
            laidOut = false;
            if (immediate) LayoutCards();
        }

        void LayoutCards()
        {
            layoutSize = Size;
            // 1.5 degrees per card, capped at 9: four cards fan to 6 degrees, six or more to 9.
            float spreadAngle = cards.Count <= 1 ? 0f : Mathf.DegToRad(Math.Min(9f, cards.Count * 1.5f));
            // Half the width of a card's bounding box at the full spread angle; it keeps the outer
            // cards 8px inside the edges.
            float cardHalfWidth = (CardSize.X * Mathf.Cos(spreadAngle) + CardSize.Y * Mathf.Sin(spreadAngle)) / 2f;
            // Distance between the outermost centres, at most 142px per gap; for three cards in
            // 1000px the half width is about 104.3, so spread = min(775.4, 284) = 284.
            float spread = Math.Min(Math.Max(0f, Size.X - 2f * (cardHalfWidth + 8f)), Math.Max(0, cards.Count - 1) * 142f);
            for (int i = 0; i < cards.Count; i++)
            {
                HandFanCard card = cards[i];
                // Maps indices onto -1..1; three cards give -1, 0, 1.
                float normalized = cards.Count <= 1 ? 0f : 2f * i / (cards.Count - 1) - 1f;
                float angle = normalized * spreadAngle;
                float halfHeight = (CardSize.Y * Mathf.Cos(angle) + CardSize.X * Math.Abs(Mathf.Sin(angle))) / 2f;
                // The rotated bounding box sits 8px above the bottom, and the parabola lifts the
                // middle card by 16px and the outer cards by 0.
                Vector2 center = new(Size.X / 2f + normalized * spread / 2f, Size.Y - 8f - halfHeight - (1f - normalized * normalized) * 16f);
                card.RestAngle = angle;
                card.RestPosition = center - CardSize / 2f;
                // Rotates about the centre and offsets by half the size, which matches
                // PivotOffset, so this is the same pose as RestPosition plus RestAngle.
                card.RestTransform = new Transform2D(angle, center) * new Transform2D(0f, -CardSize / 2f);
                if (!animateLayout)
                {
                    card.Position = card.RestPosition;
                    card.Rotation = angle;
                    card.Scale = Vector2.One;
                }
                // Cards further right draw over cards to their left.
                card.ZIndex = i;
            }

            HoveredCard = null;
            laidOut = true;
            animateLayout = false;
        }

        internal HandFanCard CardAt(Vector2 point)
        {
            if (!laidOut || PresentationLocked) return null;
            var rect = new Rect2(Vector2.Zero, CardSize);
            // Searches from the top card down so that overlaps resolve to the card drawn on top.
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                if (rect.HasPoint(cards[i].RestTransform.AffineInverse() * point)) return cards[i];
            }

            // A raised, enlarged card also keeps its current animated rectangle, so hover survives
            // outside its rest pose.
            if (HoveredCard is not null && rect.HasPoint(HoveredCard.GetTransform().AffineInverse() * point)) return HoveredCard;
            return null;
        }

        public Vector2 HoverPoint(HandFanCard card)
        {
            // Scans card-local points every 12px across and every 24px down; it throws if the card
            // is fully covered, not laid out yet, or locked.
            for (int y = 24; y < CardSize.Y; y += 24)
            {
                for (int x = 12; x < CardSize.X; x += 12)
                {
                    Vector2 local = card.RestTransform * new Vector2(x, y);
                    if (CardAt(local) == card) return GetGlobalTransform() * local;
                }
            }

            throw new InvalidOperationException("A hand card has no exposed hover area.");
        }

        public override void _Process(double delta)
        {
            if (!laidOut || layoutSize != Size) LayoutCards();
            HoveredCard = PresentationLocked ? null : GetViewport().GuiGetHoveredControl() as HandFanCard is { } candidate && candidate.GetParent() == this ? candidate : null;
            // Frame-rate independent easing: at 60fps it moves about 31 percent of the remaining
            // distance per frame.
            float ease = ReducedMotion ? 1f : 1f - Mathf.Exp(-22f * (float)delta);
            foreach (var card in cards)
            {
                bool hovered = card == HoveredCard;
                Vector2 raisedCenter = card.RestPosition;
                if (hovered)
                {
                    Vector2 scaledSize = CardSize * HoverScale;
                    // Keeps the 1.3x card's centre far enough in that the card stays 8px inside
                    // each side.
                    float x = Mathf.Clamp(raisedCenter.X + CardSize.X / 2f, scaledSize.X / 2f + 8f, Size.X - scaledSize.X / 2f - 8f);
                    // The enlarged card's bottom sits 38px above the fan's bottom, but its top
                    // stays at least 8px below global y 0.
                    float y = Math.Max(Size.Y - 38f - scaledSize.Y / 2f, 8f - GlobalPosition.Y + scaledSize.Y / 2f);
                    // Converted back to a top-left position, because scaling happens about the
                    // centre pivot.
                    raisedCenter = new Vector2(x, y) - CardSize / 2f;
                }

                card.Position = card.Position.Lerp(raisedCenter, ease);
                card.Scale = card.Scale.Lerp(Vector2.One * (hovered ? HoverScale : 1f), ease);
                card.Rotation = Mathf.Lerp(card.Rotation, hovered ? 0f : card.RestAngle, ease);
                card.ZIndex = hovered ? 30 : cards.IndexOf(card);
                // Only cards that are still fading in get their alpha changed.
                if (card.Modulate.A < 1f) card.Modulate = new Color(1f, 1f, 1f, Mathf.Lerp(card.Modulate.A, 1f, ease));
            }
        }
    }
}
