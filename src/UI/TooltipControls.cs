/*
 * Replaces the engine's tooltips with a styled one. The two control subclasses carry a help card,
 * level and text, and return an empty string from _GetTooltip. A single GameTooltipLayer checks
 * the hovered control every frame and walks up to the nearest ancestor that has help. Once the
 * project's tooltip delay has passed, it builds a GameTooltip and keeps it inside the viewport.
 * Clicks, key presses, loss of focus and pointer moves of more than 4 pixels dismiss it.
 */
using Godot;
using SealedGauntlet.Core;

namespace SealedGauntlet.UI;

/// A Button whose help card, level and text are shown as a styled game tooltip
/// instead of the built-in one.
public partial class TooltipButton : Button
{
    public Card HelpCard { get; set; }
    public int HelpLevel { get; set; } = 0;
    public CardPreview HelpPreview { get; set; }
    /// <summary>
    /// Returning an empty string keeps the engine tooltip from showing, while TooltipText is still
    /// read by Help.
    /// </summary>
    public override string _GetTooltip(Vector2 atPosition) => "";
}

/// A PanelContainer whose help card, level and text are shown as a styled game tooltip.
public partial class TooltipPanel : PanelContainer
{
    public Card HelpCard { get; set; }
    public int HelpLevel { get; set; } = 0;
    public override string _GetTooltip(Vector2 atPosition) => "";
}

/// One shared styled-tooltip loop for an entire scene.
public partial class GameTooltipLayer : CanvasLayer
{
    public PanelContainer VisibleTooltip { get; private set; }
    private Control owner;
    private Vector2 pointerPosition;
    private Vector2 hoverPosition;
    private double elapsed;
    private bool dismissed;
    /// <summary>
    /// Read once when the layer is constructed, falling back to 0.5 seconds if the setting is
    /// absent.
    /// </summary>
    private readonly double delay =
        ProjectSettings.GetSetting("gui/timers/tooltip_delay_sec", 0.5).AsDouble();

    public override void _Ready()
    {
        Layer = 100;
        pointerPosition = GetViewport().GetMousePosition();
    }

    public void Dismiss()
    {
        if (VisibleTooltip != null) { VisibleTooltip.Hide(); VisibleTooltip.QueueFree(); VisibleTooltip = null; }
        owner = null;
        elapsed = 0;
        dismissed = true;
        // Movement in _Process is measured from this point, so a dismissed tooltip stays hidden
        // until the pointer moves away from it.
        hoverPosition = pointerPosition;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventMouse mouse) pointerPosition = mouse.Position;
        // Mouse motion only updates the pointer position. Button and key events close the tooltip.
        if (@event is InputEventMouseButton or InputEventKey) Dismiss();
    }

    public override void _Notification(int what)
    {
        if (what == (int)NotificationApplicationFocusOut) Dismiss();
    }

    /// <summary>
    /// Controls of any other type count as having no help.
    /// </summary>
    private static (Card card, int level, string text) Help(Control control) =>
        control is TooltipButton b ? (b.HelpCard, b.HelpLevel, b.TooltipText)
        : control is TooltipPanel p ? (p.HelpCard, p.HelpLevel, p.TooltipText)
        : (null, 0, "");


    public override void _Process(double delta)
    {
        var viewport = GetViewport();
        var control = viewport.GuiGetHoveredControl();
        // Hovering a child without help, such as a label inside a TooltipPanel, uses the nearest
        // ancestor with a card or non-blank text.
        while (control != null && Help(control).card == null && string.IsNullOrWhiteSpace(Help(control).text))
            control = control.GetParentControl();
        if (control == null || !control.IsVisibleInTree() || control.IsQueuedForDeletion())
        {
            Dismiss();
            return;
        }
        // More than 4 pixels from the hover point counts as a new hover, which closes a shown
        // tooltip and restarts the delay.
        bool pointerMoved = pointerPosition.DistanceTo(hoverPosition) > 4;
        // After a click or key dismissal, nothing reappears until the pointer moves.
        if (dismissed && !pointerMoved) return;
        if (control != owner || pointerMoved)
        {
            Dismiss();
            owner = control;
            dismissed = false;
        }
        if (dismissed) return;
        if (VisibleTooltip != null)
        {
            PlaceTooltip();
            return;
        }
        elapsed += delta;
        // The delay only accumulates across frames with the same owner and a pointer that has not
        // moved.
        if (elapsed < delay) return;
        var helpData = Help(control);
        var styled = GameTooltip.Create(helpData.text, helpData.card, helpData.level, (control as TooltipButton)?.HelpPreview);
        // Ignoring the mouse stops the tooltip from becoming the hovered control and closing
        // itself.
        var wrapper = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        wrapper.AddThemeStyleboxOverride("panel", control.GetThemeStylebox("panel", "TooltipPanel"));
        wrapper.AddChild(styled);
        AddChild(wrapper);
        VisibleTooltip = wrapper;
        // Shrinks the wrapper to its content so PlaceTooltip reads the real size.
        wrapper.ResetSize();
        PlaceTooltip();
    }

    private void PlaceTooltip()
    {
        var tooltip = VisibleTooltip;
        var viewportSize = GetViewport().GetVisibleRect().Size;
        var tooltipSize = tooltip.Size;
        var position = hoverPosition + new Vector2(16, 20);
        // Hand cards get a tooltip beside the card's right edge, flipped to the left when it would
        // come within 8 pixels of the screen edge.
        if (owner is HandFanCard card)
        {
            var transform = card.GetGlobalTransform();
            var origin = transform * Vector2.Zero;
            position = new Vector2((transform * card.Size).X + 12, origin.Y);
            if (position.X + tooltipSize.X > viewportSize.X - 8)
                position.X = origin.X - tooltipSize.X - 12;
            // Max keeps the upper bound at least 8. For example, a 900-wide tooltip in an 800-wide
            // viewport gives -108, which is raised to 8, so the tooltip pins to the corner.
            tooltip.Position = position.Clamp(new Vector2(8, 8), (viewportSize - tooltipSize - new Vector2(8, 8)).Max(new Vector2(8, 8)));
            return;
        }
        // Other tooltips sit at offset (16, 20) from the hover point and flip left or upward when
        // they overflow.
        if (position.X + tooltipSize.X > viewportSize.X) position.X = hoverPosition.X - tooltipSize.X - 16;
        if (position.Y + tooltipSize.Y > viewportSize.Y) position.Y = hoverPosition.Y - tooltipSize.Y - 16;
        tooltip.Position = position.Clamp(new Vector2(8, 8), (viewportSize - tooltipSize - new Vector2(8, 8)).Max(new Vector2(8, 8)));
    }
}
