using Godot;

namespace SealedGauntlet.UI;

public partial class HandFan : Control
{
    public const float HoverScale = 1.3f;
    public static readonly Vector2 CardSize = new(190, 244);
    public static bool ReducedMotion { get; set; }
    public HandFanCard? HoveredCard { get; private set; }

    private readonly System.Collections.Generic.List<HandFanCard> cards = new();
    private Vector2 layoutSize;
    private bool laidOut;

    public HandFan()
    {
        Name = "HandFan";
        CustomMinimumSize = new Vector2(0, 282);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void AddCard(HandFanCard card)
    {
        cards.Add(card);
        card.Size = CardSize;
        card.PivotOffset = CardSize / 2;
        AddChild(card);
        laidOut = false;
    }

    private void LayoutCards()
    {
        layoutSize = Size;
        float maxAngle = cards.Count <= 1 ? 0f : Mathf.DegToRad(Mathf.Min(9f, cards.Count * 1.5f));
        // Half the width of a card's bounding box at the outermost angle, so the end cards stay
        // inside the fan with an 8-pixel margin.
        float halfArcWidth = (CardSize.X * Mathf.Cos(maxAngle) + CardSize.Y * Mathf.Sin(maxAngle)) / 2;
        // Centre spread is capped at 142 pixels per gap and shrinks to fit narrow controls; with
        // one card it is zero.
        float span = Mathf.Min(Mathf.Max(0, Size.X - 2 * (halfArcWidth + 8)), Mathf.Max(0, cards.Count - 1) * 142);
        for (int i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            // Maps card index to -1..1 across the fan, with 0 for a single card.
            float curve = cards.Count <= 1 ? 0f : 2f * i / (cards.Count - 1) - 1;
            float angle = curve * maxAngle;
            float halfAabbHeight = (CardSize.Y * Mathf.Cos(angle) + CardSize.X * Mathf.Abs(Mathf.Sin(angle))) / 2;
            // Sits each card's bounding box 8 pixels above the bottom, with the middle cards
            // raised up to 16 more to form the arc.
            var center = new Vector2(Size.X / 2 + curve * span / 2, Size.Y - 8 - halfAabbHeight - (1 - curve * curve) * 16);
            card.RestAngle = angle;
            card.RestPosition = center - CardSize / 2;
            card.RestTransform = new Transform2D(angle, center) * new Transform2D(0, -CardSize / 2);
            card.Position = card.RestPosition;
            card.Rotation = angle;
            card.Scale = Vector2.One;
            card.ZIndex = i;
        }
        HoveredCard = null;
        laidOut = true;
    }

    internal HandFanCard? CardAt(Vector2 point)
    {
        if (!laidOut) return null;
        var size = new Rect2(Vector2.Zero, CardSize);
        // Tests from the top card down against rest transforms, so the answer does not shift while
        // a hovered card animates.
        for (int i = cards.Count - 1; i >= 0; --i)
            if (size.HasPoint(cards[i].RestTransform.AffineInverse() * point))
                return cards[i];
        // The enlarged hovered card can reach past its rest footprint; that extra area counts only
        // when no resting card is hit.
        if (HoveredCard != null && size.HasPoint(HoveredCard.GetTransform().AffineInverse() * point))
            return HoveredCard;
        return null;
    }

    // Picks a point on the card that no later card covers.
    public Vector2 HoverPoint(HandFanCard card)
    {
        for (float y = 24; y < CardSize.Y; y += 24)
            for (float x = 12; x < CardSize.X; x += 12)
            {
                var point = card.RestTransform * new Vector2(x, y);
                if (CardAt(point) == card) return GetGlobalTransform() * point;
            }
        throw new System.InvalidOperationException("A hand card has no exposed hover area.");
    }

    public override void _Process(double delta)
    {
        if (!laidOut || layoutSize != Size) LayoutCards();
        HoveredCard = GetViewport().GuiGetHoveredControl() as HandFanCard is { } hovered && hovered.GetParent() == this
            ? hovered : null;

        // Frame-rate independent easing: each frame closes 1 - e^(-22·delta) of the gap, so at 60
        // fps about 31% per frame; reduced motion sets weight 1 and snaps straight to the target.
        float weight = ReducedMotion ? 1f : 1 - Mathf.Exp(-22f * (float)delta);
        foreach (var card in cards)
        {
            bool isHovered = card == HoveredCard;
            var position = card.RestPosition;
            if (isHovered)
            {
                var scaledSize = CardSize * HoverScale / 2;
                float x = Mathf.Clamp(position.X + CardSize.X / 2, scaledSize.X + 8, Size.X - scaledSize.X - 8);
                // Keeps the raised card 38 pixels above the bottom, but never above 8 pixels from
                // the top of the screen.
                float y = Mathf.Max(Size.Y - 38 - scaledSize.Y, 8 - GlobalPosition.Y + scaledSize.Y);
                position = new Vector2(x, y) - CardSize / 2;
            }
            card.Position = card.Position.Lerp(position, weight);
            card.Scale = card.Scale.Lerp(Vector2.One * (isHovered ? HoverScale : 1), weight);
            card.Rotation = Mathf.Lerp(card.Rotation, isHovered ? 0f : card.RestAngle, weight);
            card.ZIndex = isHovered ? 30 : cards.IndexOf(card);
        }
    }
}
