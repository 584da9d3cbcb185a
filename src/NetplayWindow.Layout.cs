/*
 * Builds the whole online play dialog in code: InitializeComponent sets the window up, adds the
 * dialog's styles, then stacks a header, a scrolling page area and a footer in a three-row grid.
 * The header holds a title and a three-step progress strip. Every step panel and card of the host
 * and guest flows is created at once and placed in one vertical stack in a fixed order. Each
 * control that other code needs is stored in a field and registered under its name through Named
 * in a single name scope, which is attached to the window and completed only after all building is
 * done. Buttons, text boxes, expanders, the game list and the option cards are wired to their
 * event handlers as they are built. Small static helpers make the captions, stacks, column grids,
 * cards and buttons.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using SvgImage = Avalonia.Svg.Skia.Svg;

namespace ASE;

/// <summary>
/// Online play dialog: hosting or joining a session, either sharing one machine or linking two
/// machines over the emulated MIDI and serial cables.
/// </summary>
public partial class NetplayWindow : Window
{
    /// <summary>
    /// Prefix that SvgIcon puts before a bare file name, so "globe2.svg" becomes an asset path
    /// under Assets/Icons.
    /// </summary>
    private const string IconBase = "avares://ASE/Assets/Icons/";
    /// <summary>
    /// A comma-separated family list, so Avalonia uses the first of these fonts that exists on the
    /// machine. It is shared by the code blocks and by the two code-entry text boxes.
    /// </summary>
    private static readonly FontFamily CodeFont = new("Consolas,Menlo,monospace");

    /// <summary>
    /// Every Named call registers here. The window gets this scope and completes it at the end of
    /// InitializeComponent, so each name must be unique and registered before that point.
    /// </summary>
    private readonly NameScope _names = new();

    /// <summary>
    /// All the control fields below are assigned only while the Build methods run. The null! values
    /// only quiet nullability warnings, so the fields are null until InitializeComponent has
    /// finished.
    /// </summary>
    private TextBlock TextTitle = null!, TextSubtitle = null!, LabelStepRole = null!, LabelStepChoice = null!,
        LabelStepConnect = null!, TextSetupHint = null!, TextInviteTitle = null!, TextInviteHint = null!,
        TextLinkCode = null!, TextNoPlayers = null!, TextTogetherTitle = null!, TextShareHint = null!,
        TextLanHint = null!, TextLinksHint = null!, TextGuestTitle = null!, TextGuestDetail = null!,
        TextAnswerHint = null!, TextStatus = null!, TextError = null!, TextNote = null!;

    /// <summary>
    /// Selectable so the user can mark the invitation, manual, answer and address text and copy it
    /// by hand.
    /// </summary>
    private SelectableTextBlock TextInvite = null!, TextManualCode = null!, TextAnswerCode = null!, TextAddresses = null!;

    private Border BarStepRole = null!, BarStepChoice = null!, BarStepConnect = null!, CardYou = null!,
        CardInvite = null!, CardPlayers = null!, CardTogether = null!, CardLan = null!, CardCode = null!,
        CardGuest = null!, CardAnswerCode = null!, PillStatus = null!;

    private StackPanel StepRole = null!, StepHostKind = null!, StepGuestWay = null!, PanelPortLabel = null!,
        PanelSetupHint = null!, PanelAnswer = null!, PanelPlayers = null!, PanelNote = null!;

    private Grid PanelInvite = null!;

    private RadioButton CardHost = null!, CardJoin = null!, CardTogetherLan = null!, CardTogetherInternet = null!,
        CardMidi = null!, CardNullModem = null!, CardFindLan = null!, CardWithCode = null!;

    private TextBox TextName = null!, TextPort = null!, TextAnswer = null!, TextCode = null!, TextAddress = null!;

    private Button ButtonInvite = null!, ButtonShare = null!, ButtonLinksNo = null!, ButtonLinksYes = null!,
        ButtonJoinAddress = null!, ButtonCopyAnswer = null!, ButtonBack = null!, ButtonStop = null!, ButtonPrimary = null!;

    private Expander ExpanderManualCode = null!, ExpanderLinks = null!, ExpanderAddress = null!, ExpanderAddresses = null!;

    private ListBox ListGames = null!;

    /// <summary>
    /// Order matters here: the Build methods fill every field and register every name, and only
    /// then is the scope attached to the window and completed.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Online play";
        Classes.Add("aseDialog");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        AddStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildPages());
        root.Children.Add(BuildFooter());
        Content = root;

        NameScope.SetNameScope(this, _names);
        _names.Complete();
    }

    // ----- Styles ----------------------------------------------------------------------------

    private void AddStyles()
    {
        // SVG glyphs inside option cards take their CSS from the IconCssNormal dynamic resource,
        // so a theme change restyles the icons without rebuilding them.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("optionCard").Descendant().OfType<SvgImage>().Class("glyph"))
        {
            Setters = { new Setter(SvgImage.CssProperty, new DynamicResourceExtension("IconCssNormal")) },
        });
        // Applies only to radio buttons that carry both optionCard and netChoice, which is every
        // card OptionCard makes.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("optionCard").Class("netChoice"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 13)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
            },
        });
        // The :pointerover pseudo-class gives the hover look. It is added after the base netChoice
        // style, so its Background wins while the pointer is over a card.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("optionCard").Class("netChoice").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentSelectedHoverBrush")),
            },
        });
        // Left-aligns the card title at 14 px.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("netChoice").Descendant().OfType<TextBlock>().Class("optionTitle"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TextBlock.FontSizeProperty, 14d),
            },
        });
        // Left-aligns the card's one-line description at 12 px.
        Styles.Add(new Style(x => x.OfType<RadioButton>().Class("netChoice").Descendant().OfType<TextBlock>().Class("optionSpecs"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TextBlock.FontSizeProperty, 12d),
            },
        });
        // The icon tile is 42 by 42, the same as the fixed first column of the grid inside each
        // option card.
        Styles.Add(new Style(x => x.OfType<Border>().Class("choiceIcon"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 42d),
                new Setter(Layoutable.HeightProperty, 42d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush")),
            },
        });
        // Step labels start dimmed at 0.55 opacity. The current and complete classes below lift
        // that.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("stepLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Visual.OpacityProperty, 0.55),
            },
        });
        // When several styles match, the one added later wins. So a label that has both current
        // and complete gets the accent colour from this style but 0.8 opacity from the next.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("stepLabel").Class("current"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentTextBrush")),
                new Setter(Visual.OpacityProperty, 1d),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("stepLabel").Class("complete"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.8) },
        });
        // Step bars use the card border colour until current or complete is set on them.
        Styles.Add(new Style(x => x.OfType<Border>().Class("stepBar"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBorderBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("stepBar").Class("current"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSelectedBrush")) },
        });
        // Added last, so a bar that has both current and complete shows this brush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("stepBar").Class("complete"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSelectedHoverBrush")) },
        });
    }

    // ----- Header ----------------------------------------------------------------------------

    private Grid BuildHeader()
    {
        // The 22 px globe icon sits centred in a tile styled by dialogHeaderIcon.
        var headerIcon = SvgIcon("globe2.svg", 22);
        headerIcon.HorizontalAlignment = HorizontalAlignment.Center;
        headerIcon.VerticalAlignment = VerticalAlignment.Center;

        // The title starts as "Online play". The subtitle is created empty.
        TextTitle = Named(Caption("windowTitle", "Online play"), "TextTitle");
        TextSubtitle = Named(Caption("description", wrap: true), "TextSubtitle");
        // Column 1 puts the titles to the right of the icon tile, which keeps the default column
        // 0.
        var titles = At(Stack(2, TextTitle, TextSubtitle), 1);
        titles.VerticalAlignment = VerticalAlignment.Center;

        // Three equal star columns; each StepIndicator places itself in column 0, 1 or 2 through
        // its first argument.
        var steps = Columns("*,*,*", 10,
            StepIndicator(0, "LabelStepRole", "BarStepRole", "01  YOUR ROLE", out LabelStepRole, out BarStepRole),
            StepIndicator(1, "LabelStepChoice", "BarStepChoice", "02  THE GAME", out LabelStepChoice, out BarStepChoice),
            StepIndicator(2, "LabelStepConnect", "BarStepConnect", "03  CONNECT", out LabelStepConnect, out BarStepConnect));
        // Row 1 spans both header columns, so the step strip runs under both the icon and the
        // titles.
        Grid.SetRow(steps, 1);
        Grid.SetColumnSpan(steps, 2);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(24, 20),
            ColumnSpacing = 14,
            RowSpacing = 18,
        };
        // Row 0 of the root grid.
        Grid.SetRow(header, 0);
        header.Children.Add(Styled(new Border { Child = headerIcon }, "dialogHeaderIcon"));
        header.Children.Add(titles);
        header.Children.Add(steps);
        return header;
    }

    /// <summary>
    /// Hands the label and bar back through out parameters so the caller can store them in fields,
    /// and returns them stacked 6 px apart in the given grid column.
    /// </summary>
    private StackPanel StepIndicator(int column, string labelName, string barName, string text,
        out TextBlock label, out Border bar)
    {
        label = Named(Caption("stepLabel", text), labelName);
        // A 3 px rounded strip whose colour comes only from the stepBar styles.
        bar = Named(Styled(new Border { Height = 3, CornerRadius = new CornerRadius(2) }, "stepBar"), barName);
        return At(Stack(6, label, bar), column);
    }

    // ----- Pages -----------------------------------------------------------------------------

    private ScrollViewer BuildPages()
    {
        // Cards that share a GroupName act as one radio group even across panels. Three groups are
        // used: NetplayRole, NetplayKind and NetplayWay.
        CardHost = OptionCard("CardHost", "NetplayRole", "broadcast.svg", "Host a game",
            "Start a session on this computer and invite others.");
        CardJoin = OptionCard("CardJoin", "NetplayRole", "box-arrow-in-right.svg", "Join a game",
            "Find a nearby session or use an invitation.");
        StepRole = Named(Stack(10, CardHost, CardJoin), "StepRole");

        CardTogetherLan = OptionCard("CardTogetherLan", "NetplayKind", "plug.svg", "Together, at home @ local network",
            "Share your ST with players on the same network.");
        CardTogetherInternet = OptionCard("CardTogetherInternet", "NetplayKind", "globe2.svg", "Together, far away @ Internet",
            "Share your ST with a friend using an invitation.");
        CardMidi = OptionCard("CardMidi", "NetplayKind", "music-note-beamed.svg", "MIDI cable @ local or Internet",
            "Link separate STs for MIDI Maze and similar games.");
        CardNullModem = OptionCard("CardNullModem", "NetplayKind", "arrow-left-right.svg", "Null-modem cable @ local or Internet",
            "Link two STs' serial ports, for games with a serial link.");
        // The note below the four kind cards sits inside StepHostKind, so it is shown and hidden
        // along with them.
        var kindNote = Caption("description",
            "Play together shares one machine and its game. The cables link each player's own machine.", wrap: true);
        kindNote.Margin = new Thickness(4, 4, 4, 0);
        StepHostKind = Named(Stack(10, CardTogetherLan, CardTogetherInternet, CardMidi, CardNullModem, kindNote), "StepHostKind");

        CardFindLan = OptionCard("CardFindLan", "NetplayWay", "plug.svg", "On your network",
            "Find sessions automatically, including cable games.");
        CardWithCode = OptionCard("CardWithCode", "NetplayWay", "globe2.svg", "Over the Internet",
            "Use the host's link or code, for shared or cable games.");
        StepGuestWay = Named(Stack(10, CardFindLan, CardWithCode), "StepGuestWay");

        // MaxLength stops typing beyond the session's name limit.
        TextName = Named(new TextBox { MaxLength = Netplay.NetSession.MaxNameLength, PlaceholderText = "Player" }, "TextName");
        Grid.SetRow(TextName, 1);
        // The port label is named as a panel and sits in column 1 above TextPort, so the two can
        // be handled apart from the name field.
        PanelPortLabel = Named(At(Stack(3, Caption("section", "UDP port"), Caption("description", "Default 19850.")), 1),
            "PanelPortLabel");
        TextPort = Named(At(new TextBox { Width = 110 }, 1), "TextPort");
        Grid.SetRow(TextPort, 1);
        // The name column stretches; the Auto column takes the 110-wide port box.
        var you = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 16,
            RowSpacing = 8,
        };
        // The first stack sets no row or column, so it takes row 0, column 0 above TextName.
        you.Children.AddRange(new Control[]
        {
            Stack(3, Caption("section", "Your name"), Caption("description", "What the other players see.")),
            TextName,
            PanelPortLabel,
            TextPort,
        });
        CardYou = Named(Card(you), "CardYou");

        TextSetupHint = Named(Caption("description", wrap: true), "TextSetupHint");
        // Capped at 520 so the wrapped hint stays narrower than the page.
        TextSetupHint.MaxWidth = 520;
        PanelSetupHint = Named(HintRow(TextSetupHint), "PanelSetupHint");

        TextInviteTitle = Named(Caption("section", "Send this code"), "TextInviteTitle");
        TextInviteHint = Named(Caption("description", wrap: true), "TextInviteHint");
        // Column 1 of the title row, beside the invite title and hint.
        ButtonInvite = Named(At(ActionButton("Create code", OnInviteClick, "compact"), 1), "ButtonInvite");
        ButtonInvite.VerticalAlignment = VerticalAlignment.Center;

        TextInvite = Named(Code(13), "TextInvite");
        var copyInvite = At(ActionButton("Copy", OnCopyInviteClick, "accent", "compact"), 1);
        copyInvite.VerticalAlignment = VerticalAlignment.Center;
        // The keycap has no column set, so it stays in column 0 and the copy button takes the Auto
        // column.
        PanelInvite = Named(Columns("*,Auto", 10, Keycap(TextInvite), copyInvite), "PanelInvite");

        TextLinkCode = Named(Caption("description", wrap: true), "TextLinkCode");

        TextManualCode = Named(Code(12), "TextManualCode");
        var copyManual = At(ActionButton("Copy", OnCopyManualCodeClick, "compact"), 1);
        copyManual.VerticalAlignment = VerticalAlignment.Center;
        // The Expander's header and text are fixed here; the manual code and its copy button sit
        // in its content.
        ExpanderManualCode = Named(new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = "Without the website",
            Content = Stack(10,
                Caption("description",
                    "This code does the same without the website and never expires. A player who joins with it may have to send you back an answer code, which goes in the box below.",
                    wrap: true),
                Columns("*,Auto", 10, Keycap(TextManualCode), copyManual)),
        }, "ExpanderManualCode");
        // One handler serves both expanding and collapsing.
        ExpanderManualCode.Expanded += OnManualCodeToggled;
        ExpanderManualCode.Collapsed += OnManualCodeToggled;

        // Monospace, like the code blocks.
        TextAnswer = Named(new TextBox { FontFamily = CodeFont, FontSize = 12, PlaceholderText = "Their answer code" }, "TextAnswer");
        TextAnswer.KeyDown += OnAnswerKeyDown;
        // The "Let them in" button is not stored in a field; it is reached only through its
        // handler.
        PanelAnswer = Named(Stack(6,
            Caption("description", "Somebody cannot get through? Their ASE shows them an answer code: paste it here.", wrap: true),
            Columns("*,Auto", 10, TextAnswer, At(ActionButton("Let them in", OnUseAnswerClick, "compact"), 1))),
            "PanelAnswer");

        // Top to bottom: title row with the create button, invite code row, link text, manual-code
        // expander, answer panel.
        CardInvite = Named(Card(Stack(10,
            Columns("*,Auto", 16, Stack(3, TextInviteTitle, TextInviteHint), ButtonInvite),
            PanelInvite,
            TextLinkCode,
            ExpanderManualCode,
            PanelAnswer)), "CardInvite");

        TextNoPlayers = Named(Caption("description", wrap: true), "TextNoPlayers");
        // Starts with no children.
        PanelPlayers = Named(new StackPanel { Spacing = 6 }, "PanelPlayers");
        CardPlayers = Named(Card(Stack(10, Stack(3, Caption("section", "Players"), TextNoPlayers), PanelPlayers)), "CardPlayers");

        TextTogetherTitle = Named(Caption("section", "Ready?"), "TextTogetherTitle");
        TextShareHint = Named(Caption("description", wrap: true), "TextShareHint");
        ButtonShare = Named(At(ActionButton("Play together", OnShareClick, "accent"), 1), "ButtonShare");
        ButtonShare.VerticalAlignment = VerticalAlignment.Center;
        ButtonShare.Padding = new Thickness(16, 8);
        CardTogether = Named(Card(Columns("*,Auto", 16, Stack(3, TextTogetherTitle, TextShareHint), ButtonShare)), "CardTogether");

        TextLanHint = Named(Caption("description", "Looking…", wrap: true), "TextLanHint");
        // At most 160 px tall, so a long list scrolls inside the card, and at most one game can be
        // selected.
        ListGames = Named(new ListBox { MaxHeight = 160, SelectionMode = SelectionMode.Single }, "ListGames");
        ListGames.SelectionChanged += OnGameSelected;
        ListGames.DoubleTapped += OnGameDoubleTapped;
        CardLan = Named(Card(Stack(10, Stack(3, Caption("section", "Games on your network"), TextLanHint), ListGames)), "CardLan");

        // Same font and size as the answer box.
        TextCode = Named(new TextBox
        {
            FontFamily = CodeFont,
            FontSize = 12,
            PlaceholderText = "https://join.example/j/…, or the code",
        }, "TextCode");
        TextCode.KeyDown += OnCodeKeyDown;
        CardCode = Named(Card(Stack(10,
            Stack(3,
                Caption("section", "The host's invitation"),
                Caption("description", "Paste the link or the code the host sent you, and press Join.", wrap: true)),
            TextCode)), "CardCode");

        TextLinksHint = Named(Caption("description", wrap: true), "TextLinksHint");
        // Both buttons are created with null content, so no label is set for them here.
        ButtonLinksNo = Named(ActionButton(null, OnLinksNoClick, "compact"), "ButtonLinksNo");
        ButtonLinksYes = Named(ActionButton(null, OnLinksYesClick, "accent", "compact"), "ButtonLinksYes");
        var linkButtons = Stack(10, ButtonLinksNo, ButtonLinksYes);
        // The two buttons sit side by side, flush right under the hint.
        linkButtons.Orientation = Orientation.Horizontal;
        linkButtons.HorizontalAlignment = HorizontalAlignment.Right;
        ExpanderLinks = Named(new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = "Open invitation links in ASE?",
            Content = Stack(10, TextLinksHint, linkButtons),
        }, "ExpanderLinks");

        // Enter-key handling goes through OnAddressKeyDown, as it does for the other entry boxes.
        TextAddress = Named(new TextBox { PlaceholderText = "192.168.1.20" }, "TextAddress");
        TextAddress.KeyDown += OnAddressKeyDown;
        ButtonJoinAddress = Named(At(ActionButton("Join", OnJoinAddressClick, "compact"), 1), "ButtonJoinAddress");
        ExpanderAddress = Named(new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = "Join by address instead",
            Content = Stack(10,
                Caption("description",
                    "The host's IP address or name, followed by :port when it is not 19850. For a host that forwarded the port in their router, or an IPv6 address; one with a port goes in brackets: [2001:db8::1]:19850.",
                    wrap: true),
                Columns("*,Auto", 10, TextAddress, ButtonJoinAddress)),
        }, "ExpanderAddress");

        // Title and detail are created without text.
        TextGuestTitle = Named(Caption("section"), "TextGuestTitle");
        TextGuestDetail = Named(Caption("description", wrap: true), "TextGuestDetail");
        CardGuest = Named(Card(Stack(4, TextGuestTitle, TextGuestDetail)), "CardGuest");

        TextAnswerHint = Named(Caption("description", wrap: true), "TextAnswerHint");
        TextAnswerCode = Named(Code(13), "TextAnswerCode");
        // The accent class on the copy button matches the invite copy button.
        ButtonCopyAnswer = Named(At(ActionButton("Copy", OnCopyAnswerClick, "accent", "compact"), 1), "ButtonCopyAnswer");
        ButtonCopyAnswer.VerticalAlignment = VerticalAlignment.Center;
        CardAnswerCode = Named(Card(Stack(10,
            Stack(3, Caption("section", "Not getting through?"), TextAnswerHint),
            Columns("*,Auto", 10, Keycap(TextAnswerCode), ButtonCopyAnswer))), "CardAnswerCode");

        // Selectable monospace text inside the collapsible "Your addresses" section.
        TextAddresses = Named(Code(12), "TextAddresses");
        ExpanderAddresses = Named(new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = "Your addresses",
            Content = Stack(8,
                Caption("description",
                    "For a player joining by address: on your network, the first one; over the Internet, your public address with the port forwarded to this computer in your router, or an IPv6 address, which needs no forwarding.",
                    wrap: true),
                TextAddresses),
        }, "ExpanderAddresses");

        TextStatus = Named(Caption("statusPill", wrap: true), "TextStatus");
        // Hidden at first, with TextStatus as its only child.
        PillStatus = Named(Styled(new Border { IsVisible = false, Child = TextStatus }, "statusPill"), "PillStatus");

        TextError = Named(Caption("description", wrap: true), "TextError");
        // A fixed colour, not a theme resource, and hidden at first.
        TextError.Foreground = new ImmutableSolidColorBrush(0xFFE06C6C);
        TextError.IsVisible = false;

        TextNote = Named(Caption("description", wrap: true), "TextNote");
        // Same 520 cap and info-icon row as the setup hint.
        TextNote.MaxWidth = 520;
        PanelNote = Named(HintRow(TextNote), "PanelNote");

        // Every page element is in this one stack, 12 px apart, in this fixed order. The order
        // here is the order they appear in when shown.
        var pages = Stack(12,
            StepRole, StepHostKind, StepGuestWay, CardYou, PanelSetupHint, CardInvite, CardPlayers, CardTogether,
            CardLan, CardCode, ExpanderLinks, ExpanderAddress, CardGuest, CardAnswerCode, ExpanderAddresses,
            PillStatus, TextError, PanelNote);
        pages.Margin = new Thickness(24, 0);

        // With horizontal scrolling disabled, the content gets the viewport width, so wrapping
        // text wraps instead of running off to the side. Vertical scrolling appears only when
        // needed.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = pages,
        };
        // Row 1, the star row of the root grid.
        Grid.SetRow(scroller, 1);
        return scroller;
    }

    // ----- Footer ----------------------------------------------------------------------------

    private Border BuildFooter()
    {
        // Back goes in column 0 of the footer grid because it sets no column.
        ButtonBack = Named(ActionButton("Back", OnBackClick, "dialogAction"), "ButtonBack");

        ButtonStop = Named(ActionButton("Stop hosting", OnStopClick), "ButtonStop");
        // Stop and the primary button share a minimum width of 100 with centred labels.
        ButtonStop.MinWidth = 100;
        ButtonStop.HorizontalContentAlignment = HorizontalAlignment.Center;

        ButtonPrimary = Named(ActionButton("Start", OnPrimaryClick, "accent"), "ButtonPrimary");
        ButtonPrimary.MinWidth = 100;
        ButtonPrimary.HorizontalContentAlignment = HorizontalAlignment.Center;

        // Left to right: Stop, Close, primary. Close is not kept in a field. Column 2 with the
        // star column 1 between pushes this group to the right edge.
        var actions = At(Stack(10, ButtonStop, ActionButton("Close", OnCloseClick, "dialogAction"), ButtonPrimary), 2);
        actions.Orientation = Orientation.Horizontal;

        // The top margin separates the footer from the scrolling page area.
        var footer = Styled(new Border
        {
            Margin = new Thickness(0, 18, 0, 0),
            Child = Columns("Auto,*,Auto", 0, ButtonBack, actions),
        }, "dialogFooter");
        Grid.SetRow(footer, 2);
        return footer;
    }

    // ----- Building blocks -------------------------------------------------------------------

    private RadioButton OptionCard(string name, string group, string icon, string title, string specs)
    {
        // The glyph class lets the icon CSS style for option cards reach this image.
        var glyph = Styled(SvgIcon(icon, 22), "glyph");
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;

        // Column 1 beside the icon tile, vertically centred.
        var text = At(Stack(3, Caption("optionTitle", title), Caption("optionSpecs", specs)), 1);
        text.VerticalAlignment = VerticalAlignment.Center;

        // Column 2 holds a dimmed chevron.
        var chevron = At(new TextBlock
        {
            Text = "›",
            FontSize = 22,
            Opacity = 0.55,
            VerticalAlignment = VerticalAlignment.Center,
        }, 2);

        // All eight option cards come from here, so every one of them reports check changes to
        // OnCardChosen.
        var card = Named(Styled(new RadioButton { GroupName = group }, "optionCard", "netChoice"), name);
        card.IsCheckedChanged += OnCardChosen;
        // The first column is a fixed 42, matching the choiceIcon tile.
        card.Content = Columns("42,*,Auto", 14, Styled(new Border { Child = glyph }, "choiceIcon"), text, chevron);
        return card;
    }

    /// <summary>
    /// The info icon sits at the top, 2 px down, so it stays level with the first line when the
    /// text wraps.
    /// </summary>
    private static StackPanel HintRow(TextBlock text)
    {
        var icon = SvgIcon("info-circle.svg", 14);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);

        var row = Stack(8, icon, text);
        row.Orientation = Orientation.Horizontal;
        row.Margin = new Thickness(4, 0);
        return row;
    }

    /// <summary>
    /// Sets the element's Name, registers it in the window's scope, and returns the same element so
    /// calls can be nested.
    /// </summary>
    private T Named<T>(T element, string name) where T : StyledElement
    {
        element.Name = name;
        _names.Register(name, element);
        return element;
    }

    /// <summary>
    /// Adds the given classes to what the element already has and returns it for chaining.
    /// </summary>
    private static T Styled<T>(T element, params string[] classes) where T : StyledElement
    {
        element.Classes.AddRange(classes);
        return element;
    }

    /// <summary>
    /// Sets only the grid column; any row is set by the caller.
    /// </summary>
    private static T At<T>(T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// With null text the Text property is left unset. Wrap switches on word wrapping.
    /// </summary>
    private static TextBlock Caption(string cls, string? text = null, bool wrap = false)
    {
        var block = Styled(new TextBlock(), cls);
        if (text is not null)
            block.Text = text;
        if (wrap)
            block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// The avares base URI resolves the icon path; width and height are equal, so icons are square.
    /// </summary>
    private static SvgImage SvgIcon(string file, double size)
        => new(new Uri("avares://ASE/")) { Path = IconBase + file, Width = size, Height = size };

    /// <summary>
    /// Children keep the order they are passed in.
    /// </summary>
    private static StackPanel Stack(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Columns are parsed from a definition string such as "*,Auto". Children without At stay in
    /// column 0.
    /// </summary>
    private static Grid Columns(string columns, double spacing, params Control[] children)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns), ColumnSpacing = spacing };
        grid.Children.AddRange(children);
        return grid;
    }

    /// <summary>
    /// A border with the card class around a single child.
    /// </summary>
    private static Border Card(Control child) => Styled(new Border { Child = child }, "card");

    /// <summary>
    /// Pads the code text inside a keycap-styled border.
    /// </summary>
    private static Border Keycap(Control child)
        => Styled(new Border { Padding = new Thickness(10, 8), Child = child }, "keycap");

    /// <summary>
    /// Monospace, selectable and wrapping, so long codes break across lines.
    /// </summary>
    private static SelectableTextBlock Code(double fontSize) => new()
    {
        FontFamily = CodeFont,
        FontSize = fontSize,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Content may be null, and the classes are added as given. The click handler is attached
    /// before the button is returned.
    /// </summary>
    private static Button ActionButton(string? content, EventHandler<RoutedEventArgs> click, params string[] classes)
    {
        var button = Styled(new Button { Content = content }, classes);
        button.Click += click;
        return button;
    }
}
