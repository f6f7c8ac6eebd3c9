/*
 * Checks the text formats behind picker settings: multiplier lists, token lists, radial menu
 * buttons and container sizes. It also covers the radial preview layout, key name reading and
 * which settings get a picker at all. The round-trip tests make sure entries that do not parse are
 * written back rather than lost.
 */
namespace MidgardPlusLauncher.Tests;

public class PickerTests
{
    [Fact]
    public void Multipliers_read_and_write_back_keeping_what_does_not_read()
    {
        // "Beech: 2x" reads with a colon and an x suffix, and "junk" stays as raw text. The later
        // "carrot" replaces "Carrot" regardless of case, so the Beech entry comes first.
        var items = SettingPickers.ParseMultipliers("Carrot=0.5, Beech: 2x, junk, carrot=0.25");
        Assert.Equal(new[] { "junk", "carrot" }, items.Select(i => i.Valid ? i.Name : i.Raw).Skip(1));
        // Valid entries are written as Name=value, and raw entries that could not be read go after
        // them.
        Assert.Equal("Beech=2, carrot=0.25, junk", SettingPickers.SerializeMultipliers(items));
        // Values above the cap are clamped to MaxMultiplier rather than refused, while negatives
        // are refused.
        Assert.True(SettingPickers.TryReadMultiplier("500x", out var v));
        Assert.Equal(SettingPickers.MaxMultiplier, v);
        Assert.False(SettingPickers.TryReadMultiplier("-1", out _));
        // "boar" rules out "Boar" regardless of case, so the first free option is Wolf.
        Assert.Equal("Wolf", SettingPickers.FirstUnused(new[] { "Boar", "Wolf" }, new[] { "boar" }));
    }

    [Fact]
    public void Tokens_keep_unknown_entries_and_toggle_known_ones_in_option_order()
    {
        var options = new[] { "Carrot", "Turnip", "Onion" };
        // The duplicate "onion" is dropped regardless of case, keeping the first spelling.
        Assert.Equal(new[] { "Onion", "Mine" }, SettingPickers.ParseTokens("Onion, Mine, onion"));
        // Known tokens follow the option order, so Carrot goes before Onion, and unknown tokens
        // like Mine follow them.
        Assert.Equal("Carrot, Onion, Mine", SettingPickers.SetToken("Onion, Mine", "Carrot", true, options));
        Assert.Equal("Mine", SettingPickers.SetToken("Onion, Mine", "Onion", false, options));
        Assert.Equal("Onion", SettingPickers.SetToken("Onion, Mine", "Mine", false, options));
        // Semicolons are stripped and "a" is dropped as a duplicate of "A".
        Assert.Equal("A, B", SettingPickers.SerializeTokens(new[] { "A", "B;", "a" }));
    }

    [Fact]
    public void Radial_buttons_read_and_write_back_with_bad_entries_kept_last()
    {
        // "broken" has no "=", and "Bad" has a step with no amount, so both are invalid.
        var buttons = SettingPickers.ParseRadialButtons("Map = key: M | icon: Map; Zoom = step: Camera/Zoom, -0.5; broken; Bad = step: X");
        Assert.Equal(new[] { true, true, false, false }, buttons.Select(b => b.Valid));
        Assert.Equal((RadialAction.Step, "Camera/Zoom", -0.5), (buttons[1].Kind, buttons[1].Target, buttons[1].Amount));
        // Invalid entries already sit last here, so the written text matches the input exactly.
        Assert.Equal("Map = key: M | icon: Map; Zoom = step: Camera/Zoom, -0.5; broken; Bad = step: X",
            SettingPickers.SerializeRadialButtons(buttons));
    }

    [Fact]
    public void Container_sizes_read_the_game_size_label_and_columns_by_rows()
    {
        var key = SettingPickers.ContainerGameSizes.Keys.First();
        // Typing the game's own size label reads as the empty string, meaning no override.
        Assert.True(SettingPickers.TryReadContainerSize(key, SettingPickers.GameSizeLabel(key), out var none));
        Assert.Equal("", none);
        // Spaces and an uppercase X are accepted, and the size is written as "8x5".
        Assert.True(SettingPickers.TryReadContainerSize(key, " 8 X 5 ", out var size));
        Assert.Equal("8x5", size);
        Assert.False(SettingPickers.TryReadContainerSize(key, "8 by 5", out _));
        Assert.All(SettingPickers.ContainerPresets(key), p => Assert.NotEqual(SettingPickers.ContainerGameSizes[key], p));
    }

    [Fact]
    public void RadialPreview_lays_out_slots_segments_and_moves_extras()
    {
        var buttons = SettingPickers.ParseRadialButtons("A = key: A; junk; B = method: Go");
        var slots = RadialPreview.Slots(buttons);
        // Slot 0 is Back and the last slot is Keys. Extras sit between them and refer to button
        // indexes, so the invalid button at index 1 gets no slot.
        Assert.Equal(RadialSlotKind.Back, slots[0].Kind);
        Assert.Equal(RadialSlotKind.Keys, slots[^1].Kind);
        Assert.Equal(new[] { 0, 2 }, slots.Where(s => s.Kind == RadialSlotKind.Extra).Select(s => s.ExtraIndex));
        Assert.Equal("Runs Go", slots[^2].Detail);
        Assert.Equal(9, RadialPreview.SlotOfExtra(slots, 2));

        // Eight slots use 8 segments, and anything larger uses 12, even 30 slots.
        Assert.Equal((8, 12, 12), (RadialPreview.SegmentsFor(8), RadialPreview.SegmentsFor(9), RadialPreview.SegmentsFor(30)));
        var few = RadialPreview.Layout(4);
        Assert.Equal(new[] { 0, 1, 2, 3 }, few.Select(p => p.Slot));
        Assert.Equal(0, few[0].Position);
        // With 13 slots, 12 fit on layer 0 and slot 12 moves to layer 1.
        Assert.Equal(new[] { 0, 0, 1 }, RadialPreview.Layout(13).Where(p => p.Slot is 0 or 11 or 12).Select(p => p.Layer));

        // A moves from index 0 to index 2, and a target of 3 is past the end, so it fails.
        Assert.True(RadialPreview.MoveExtra(buttons, 0, 2));
        Assert.Equal("A", buttons[2].Name);
        Assert.False(RadialPreview.MoveExtra(buttons, 0, 3));
    }

    [Fact]
    public void KeyNames_read_typed_and_wpf_keys_and_refuse_what_is_no_key()
    {
        Assert.Equal("Alpha1", KeyNames.One("1"));
        Assert.Equal("G", KeyNames.One("g"));
        // Keys split on "+" and spaces, letters are uppercased, the repeated G is dropped, and the
        // parts are joined with " + ".
        Assert.Equal("LeftShift + G", KeyNames.Normalize("LeftShift+g g"));
        Assert.Equal("", KeyNames.Normalize(" "));
        Assert.Null(KeyNames.Normalize("Ctrl + Banana"));
        // Single punctuation keys map to names, but a lone "+" is only a separator and gives null.
        Assert.Equal(("Comma", "Semicolon", null), (KeyNames.Normalize(","), KeyNames.Normalize(" ; "), KeyNames.Normalize("+")));
        Assert.Equal("Alpha3", KeyNames.FromWpfKey("D3"));
        Assert.Equal("Keypad7", KeyNames.FromWpfKey("NumPad7"));
        Assert.Equal("LeftBracket", KeyNames.FromWpfKey("OemOpenBrackets"));
        Assert.Null(KeyNames.FromWpfKey("ImeConvert"));
        Assert.True(KeyNames.IsKeybind(new ConfigEntry { TypeName = "KeyboardShortcut" }));
    }

    [Fact]
    public void Find_gives_a_picker_only_to_a_text_setting_it_names_and_text_settings_get_their_hint()
    {
        var picker = SettingPickers.Find(new ConfigEntry { Section = "0 - features", Key = "never step aside for", TypeName = "String" })!;
        Assert.Equal(PickerKind.MultiSelect, picker.Kind);
        Assert.Equal(SettingPickers.StepAsideLabels["craft_chests"], picker.LabelFor("craft_chests"));
        Assert.Equal("unknown", picker.LabelFor("unknown"));
        // A setting with no TypeName still gets its picker, but a Single setting with the same key
        // does not. The same key in another section gets nothing.
        Assert.NotNull(SettingPickers.Find(new ConfigEntry { Section = "5 - Production", Key = "Crop grow times" }));
        Assert.Null(SettingPickers.Find(new ConfigEntry { Section = "5 - Production", Key = "Crop grow times", TypeName = "Single" }));
        Assert.Null(SettingPickers.Find(new ConfigEntry { Section = "6 - World", Key = "Crop grow times", TypeName = "String" }));
        Assert.Equal("Empty: no Discord. Paste a webhook link", SettingPickers.TextHintFor("discord webhook url"));
        // The hint lookup ignores case in the key.
        Assert.NotEqual(SettingPickers.TextHintFor("Discord webhook URL"), SettingPickers.TextHintFor("Some text"));
    }
}
