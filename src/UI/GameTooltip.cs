/*
 * Builds the hover tooltip for plain text or for a card and registers the tooltip panel and label
 * styles on a theme. Create returns null when there is nothing to show, a single wrapped label for
 * plain text, or a stacked column for a card. The card column has one of two layouts: when a
 * preview is given it shows the as-played effects and stops early, and otherwise it adds
 * description, targeting, growth and term explanations. Each node ignores the mouse, and the
 * ControlExtensions helpers return the control they modify so that construction can be written as
 * one chained expression.
 */
using System;
using System.Linq;
using Godot;
using SealedGauntlet.Core;

namespace SealedGauntlet.UI;

public static class GameTooltip
{
    private const int ContentWidth = 360;
    public const string LateBloomerExplanation =
        "Late Bloomer: modest starting effects, larger gains per rank, and a higher starting empowerment cost. Growth comes from empowering at camp; it does not happen over turns in a fight.";

    /// <summary>
    /// Each effect becomes one entry joined by " · ": a Growth of 0 with Amount 5 reads
    /// "&lt;name&gt; stays 5", and a Growth of 2 reads "+2 &lt;name&gt;", with " to ALL" added for
    /// area kinds. A card with no effects yields just "Each rank: ".
    /// </summary>
    public static string GrowthSummary(Card card) => "Each rank: " + string.Join(" · ", card.Effects.Select(effect =>
        effect.Growth == 0 ? $"{EffectSymbol.NameOf(effect.Kind)} stays {effect.Amount}" :
        $"+{effect.Growth} {EffectSymbol.NameOf(effect.Kind)}{(EffectSymbol.IsArea(effect.Kind) ? " to ALL" : "")}"));

    /// <summary>
    /// TooltipPanel and TooltipLabel are the theme type names Godot uses for its built-in tooltip
    /// popup, so these settings style tooltips wherever this theme applies.
    /// </summary>
    public static void ApplyTheme(Theme theme)
    {
        theme.SetStylebox("panel", "TooltipPanel", new StyleBoxFlat
        {
            BgColor = new Color("14252b"), BorderColor = new Color("829a91"),
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
            ContentMarginLeft = 18, ContentMarginRight = 18, ContentMarginTop = 16, ContentMarginBottom = 16,
            ShadowColor = new Color(0, 0, 0, .45f), ShadowSize = 8, ShadowOffset = new Vector2(0, 4)
        });
        theme.SetColor("font_color", "TooltipLabel", new Color("f4f0e6"));
        theme.SetFontSize("font_size", "TooltipLabel", 15);
    }

    /// <summary>
    /// Minimum size and size are both pinned to ContentWidth so that word autowrap has a fixed line
    /// length to break against.
    /// </summary>
    private static Label Text(string text, int size, string color) => new Label
    {
        Text = text, CustomMinimumSize = new Vector2(ContentWidth, 0), Size = new Vector2(ContentWidth, 0),
        AutowrapMode = TextServer.AutowrapMode.Word, MouseFilter = Control.MouseFilterEnum.Ignore
    }.WithOverrides(size, color);

    public static Control? Create(string text, Card? card = null, int level = 0, CardPreview? preview = null)
    {
        // When a card is supplied, the text argument is ignored entirely.
        if (card is null && string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var container = new VBoxContainer { CustomMinimumSize = new Vector2(ContentWidth, 0), MouseFilter = Control.MouseFilterEnum.Ignore }
            .WithThemeConstant("separation", 12);
        if (card is null)
        {
            container.AddChild(Text(text, 15, "f4f0e6"));
            return container;
        }

        // Card identity: name and cost line head the panel.
        var identity = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }
            .WithThemeConstant("separation", 4);
        identity.AddChild(Text(card.Name, 21, "f4f0e6"));
        var cost = Text($"{card.School.ToString().ToUpperInvariant()}   ·   {card.Energy} ENERGY   ·   RANK +{level}", 12, "dfbc7c");
        // Replaces the colour passed to Text just above. The lookup uses the school's numeric enum
        // value, so SchoolColors must be ordered to match the enum.
        cost.AddThemeColorOverride("font_color", Illustration.SchoolColors[(int)card.School]);
        identity.AddChild(cost);
        container.AddChild(identity);

        // The preview branch returns before the targeting, growth and term rows, so those never
        // appear alongside a preview.
        if (preview is not null)
        {
            // Effect-forward breakdown: the numbers of the card as played get the prominence,
            // with the base card's text below.
            container.AddChild(Text("PLAYING NOW · " + preview.Heading, 13, "dfbc7c"));
            container.AddChild(Text(preview.EffectsDescription, 14, "f4f0e6"));
            container.AddChild(Text("BASE CARD · " + card.Describe(level), 13, "bccbc5"));
            return container;
        }

        container.AddChild(Text(card.Describe(level), 16, "f4f0e6"));
        container.AddChild(Text(card.NeedsTarget ? "Choose one enemy for targeted effects." : "No target selection needed.", 13, "bccbc5"));
        // A positive EmpowerBaseCost is what marks a card as a late bloomer here. A cost of zero
        // or below omits the explanation.
        if (card.EmpowerBaseCost > 0)
        {
            container.AddChild(Text(LateBloomerExplanation, 13, "dfbc7c"));
        }
        container.AddChild(Text(GrowthSummary(card), 13, "94c8ac"));
        container.AddChild(new HSeparator { MouseFilter = Control.MouseFilterEnum.Ignore }
            .WithStyleboxOverride("separator", new StyleBoxLine { Color = new Color("456057"), Thickness = 1 }));

        foreach (var (term, meaning) in card.ExplainEffects())
        {
            // Terms and meanings are inserted into BBCode as is, so brackets in them would be
            // parsed as tags.
            container.AddChild(new RichTextLabel
            {
                BbcodeEnabled = true, FitContent = true, ScrollActive = false,
                CustomMinimumSize = new Vector2(ContentWidth, 0), Size = new Vector2(ContentWidth, 0),
                AutowrapMode = TextServer.AutowrapMode.Word, MouseFilter = Control.MouseFilterEnum.Ignore,
                Text = "[color=#dfbc7c][b]" + term + "[/b][/color]  " + meaning
            }.WithOverrides(14, "e0e8e2"));
        }
        return container;
    }
}

internal static class ControlExtensions
{
    public static Label WithOverrides(this Label label, int fontSize, string color)
    {
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", new Color(color));
        label.AddThemeConstantOverride("line_spacing", 3);
        return label;
    }

    public static RichTextLabel WithOverrides(this RichTextLabel label, int fontSize, string color)
    {
        // Both the normal and bold sizes are set so that the bold term in the card rows renders at
        // the same size as the meaning that follows it.
        label.AddThemeFontSizeOverride("normal_font_size", fontSize);
        label.AddThemeFontSizeOverride("bold_font_size", fontSize);
        label.AddThemeColorOverride("default_color", new Color(color));
        label.AddThemeConstantOverride("line_separation", 3);
        return label;
    }

    /// <summary>Fills the parent, inset by margin on every side.</summary>
    public static T Full<T>(this T control, int margin = 0) where T : Control
    {
        // With Minsize mode, the margin becomes an inset on all four offsets.
        control.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize, margin);
        return control;
    }

    /// <summary>
    /// Returns Control rather than the concrete type, so callers chaining from this lose access to
    /// the subtype's members.
    /// </summary>
    public static Control WithThemeConstant(this Control control, string name, int value)
    {
        control.AddThemeConstantOverride(name, value);
        return control;
    }

    public static T WithStyleboxOverride<T>(this T control, string name, StyleBox box) where T : Control
    {
        control.AddThemeStyleboxOverride(name, box);
        return control;
    }
}
