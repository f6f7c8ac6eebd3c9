/*
 * Turns the settings model into pages. SettingsPages yields one page per section plus the Features
 * guide. BuildSection lists cards filtered by search, scope chip and the basic-only switch, and
 * Card picks an editor for each entry. Editors write straight into the ConfigEntry, mostly when
 * the box loses focus, so nothing reaches disk until Save. Input that cannot be read goes through
 * Refuse, which puts the box back and explains on the status line. Scope and basic-view choices
 * persist through SettingsView, and every change rebuilds the current page through
 * ShowPage(_page).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// The game settings, one page per section, the card each setting gets, and the Features guide.
public partial class MainWindow
{
    /// <summary>
    /// Kept in the window only: it starts at the enum's default value and survives page rebuilds,
    /// but not a restart.
    /// </summary>
    private FeatureFilter _featureFilter;

    // "3 - Building" is the page "building".
    private static string SectionKey(string section) => SettingsCheck.SectionName(section).ToLowerInvariant().Replace(' ', '-');

    private IEnumerable<(string Key, string Title, Action<StackPanel> Build)> SettingsPages()
    {
        // Without a model there are no section pages and no Features guide either.
        if (_model is null) yield break;
        foreach (var section in _model.Sections)
            yield return (SectionKey(section), Lang.S(SettingsCheck.SectionName(section)), page => BuildSection(page, section));
        yield return ("features", Lang.S("Features guide"), BuildFeatures);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // ShowPage collapses the box before every build, so typing rebuilds only pages that turned
        // it back on.
        if (SearchBox.Visibility == Visibility.Visible) ShowPage(_page);
    }

    private void BuildSection(StackPanel page, string section)
    {
        var model = _model!;
        SearchBox.Visibility = Visibility.Visible;
        // The scope is read fresh on every build, so a chip click saved through SaveScope shows on
        // the next ShowPage.
        var scope = SettingsView.LoadScope(SettingsView.ScopeKey);
        var query = SearchBox.Text.Trim();
        // A query searches every entry in every section and ignores the section argument;
        // BuildPresets relies on this when it passes "".
        var entries = query.Length > 0
            ? SettingSearch.Find(model.Entries, query).Select(h => h.Entry).ToList()
            : model.Entries.Where(e => e.Section == section).ToList();

        // Counts are taken before the basic-only switch and the scope filter, so the chip numbers
        // stay the same whichever chip is active.
        var counts = SettingScopes.Counts(entries);
        // The chip for the current scope is drawn gold through Btn's third argument.
        page.Children.Add(Row(SettingScopes.Filters.Select(f => (UIElement)Btn(SettingScopes.ChipText(f, counts[f]), () =>
        {
            SettingsView.SaveScope(SettingsView.ScopeKey, f);
            ShowPage(_page);
        }, f == scope)).ToArray()));
        bool simple = false;
        // The basic-only box appears only when some entry has the field it needs; otherwise simple
        // stays false and nothing is hidden.
        if (SettingScopes.HasSimpleField(entries))
        {
            simple = SettingsView.LoadSimple();
            page.Children.Add(Check(Lang.S("Basic settings only"), simple, on => { SettingsView.SaveSimple(on); ShowPage(_page); }));
        }
        // Offered only when the file exists and the model counts settings missing from it;
        // WriteMissing returns how many it added.
        if (model.NotInFileYet > 0 && model.CfgExists)
            page.Children.Add(Row(Btn(Lang.S("Add the new settings"), () => { Status(Lang.S("Added {0} to the settings file.", Lang.Count(model.WriteMissing(), "{0} setting", "{0} settings"))); ShowPage(_page); })));

        // The basic-only view is applied first, then the scope filter.
        var shown = SettingScopes.Filter(SettingScopes.SimpleView(entries, simple), scope);
        // The match count line appears only for a search.
        if (query.Length > 0) page.Children.Add(Line(Lang.Count(shown.Count, "{0} setting found", "{0} settings found"), "Muted"));
        foreach (var group in SettingScopes.Grouped(shown))
        {
            page.Children.Add(Heading(SettingScopes.GroupName(group)));
            foreach (var entry in group.Entries) page.Children.Add(Card(entry));
        }
    }

    // One setting: its key, description, the game's value, a mark when it differs, and its editor.
    private Border Card(ConfigEntry e)
    {
        var body = new StackPanel();
        var mark = FeatureCatalog.DiffersFromVanilla(e) ? "  ● " + Lang.S("changed") : "";
        body.Children.Add(Line(e.Key + mark, "Gold", 14));
        // An empty description adds no line.
        if (e.Description.Length > 0) body.Children.Add(Line(Lang.SettingDescription(e.Key, e.Description), "Muted"));
        body.Children.Add(Line(Lang.S("The game's value: {0}", FeatureCatalog.VanillaOf(e)), "Muted", 11));
        body.Children.Add(Editor(e));
        return new Border
        {
            Tag = "card:" + e.Key,
            Child = body,
            Background = (System.Windows.Media.Brush)FindResource("CardBg"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
        };
    }

    private UIElement Editor(ConfigEntry e)
    {
        // The first test that matches picks the editor, in this order: keybind, container size,
        // picker, then the setting's kind.
        if (KeyNames.IsKeybind(e)) return KeyEditor(e);
        if (SettingPickers.IsContainerSize(e.Key))
        {
            // The box is editable, so the user may pick a listed size or type one; the shown text
            // comes from ContainerShown.
            var box = new ComboBox { IsEditable = true, ItemsSource = SettingPickers.ContainerChoices(e.Key), Text = SettingPickers.ContainerShown(e.Key, e.Value), Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
            box.LostFocus += (_, _) =>
            {
                // A size that cannot be read puts the box back to the shown form of the value
                // still stored.
                if (SettingPickers.TryReadContainerSize(e.Key, box.Text, out var size)) e.Value = size;
                else Refuse(e, Lang.S("{0} is not a size like 8x4.", box.Text), () => box.Text = SettingPickers.ContainerShown(e.Key, e.Value));
            };
            return box;
        }
        if (SettingPickers.Find(e) is { } picker) return PickerEditor(e, picker);
        switch (e.Kind)
        {
            case SettingKind.Toggle:
                return Check(Lang.S("On"), e.BoolValue, on => e.BoolValue = on);
            case SettingKind.Choice:
                // The stored value is trimmed before matching; when no choice matches, nothing is
                // selected and the value stays until a choice is picked.
                var choice = new ComboBox { ItemsSource = e.Choices, SelectedItem = e.Choices.FirstOrDefault(c => c == e.Value.Trim()), Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
                choice.SelectionChanged += (_, _) => { if (choice.SelectedItem is string picked) e.Value = picked; };
                return choice;
            case SettingKind.Number:
                var number = Box(e.Value);
                number.LostFocus += (_, _) =>
                {
                    // Parsing uses the invariant culture, so "1.5" reads the same on any system
                    // locale; a missing bound counts as unbounded. With Min 0 and Max 10, typing
                    // "12" is refused with "takes a number from 0 to 10" and the box goes back to
                    // e.Value.
                    if (double.TryParse(number.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= (e.Min ?? double.MinValue) && v <= (e.Max ?? double.MaxValue))
                        e.NumberValue = v;
                    else Refuse(e, e.Min.HasValue && e.Max.HasValue
                            ? Lang.S("{0} takes a number from {1} to {2}.", e.Key, e.Min.Value.ToString(CultureInfo.InvariantCulture), e.Max.Value.ToString(CultureInfo.InvariantCulture))
                            : Lang.S("{0} takes a number.", e.Key), () => number.Text = e.Value);
                };
                return number;
            default:
                var text = Box(e.Value);
                text.ToolTip = SettingPickers.TextHintFor(e.Key);
                // Free text is stored as typed, with no check.
                text.LostFocus += (_, _) => e.Value = text.Text;
                // The hint shows both as a tooltip and as a small line under the box.
                return new StackPanel { Children = { text, Line(SettingPickers.TextHintFor(e.Key), "Muted", 11) } };
        }
    }

    // A typed key combination is read with KeyNames.Normalize; "Press a key" takes the next key pressed.
    private UIElement KeyEditor(ConfigEntry e)
    {
        var box = Box(e.Value);
        box.LostFocus += (_, _) =>
        {
            // The normalised form goes into both the entry and the box, so the box shows the
            // spelling that was stored.
            if (KeyNames.Normalize(box.Text) is { } keys) e.Value = box.Text = keys;
            else Refuse(e, Lang.S("{0} is not a key the game knows.", box.Text), () => box.Text = e.Value);
        };
        // Clicking only puts a prompt on the status line; the key is taken by PreviewKeyDown while
        // the button has focus.
        var press = Btn(Lang.S("Press a key"), () => Status(Lang.S("Press the key for {0}.", e.Key)));
        press.PreviewKeyDown += (_, k) =>
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = k.Key == Key.System ? k.SystemKey : k.Key;
            // Tab is passed through so focus can still leave the button.
            if (key == Key.Tab) return;
            // Marking the key handled stops it from also acting on the button itself, as Space or
            // Enter would.
            k.Handled = true;
            if (KeyNames.FromWpfKey(key.ToString()) is { } name) { e.Value = box.Text = name; Status(Lang.S("{0} is now {1}.", e.Key, name)); }
            else Refuse(e, Lang.S("{0} is not a key the game knows.", key), () => { });
        };
        return Row(box, press);
    }

    private UIElement PickerEditor(ConfigEntry e, SettingPicker picker)
    {
        var panel = new StackPanel();
        switch (picker.Kind)
        {
            case PickerKind.MultiSelect:
                // One check box per option; each toggle rewrites the whole value through SetToken.
                var chosen = SettingPickers.SelectedOptions(e.Value, picker.Options);
                panel.Children.Add(Row(picker.Options.Select(o => (UIElement)Check(picker.LabelFor(o), chosen.Contains(o),
                    on => e.Value = SettingPickers.SetToken(e.Value, o, on, picker.Options))).ToArray()));
                break;
            case PickerKind.NameMultipliers:
                // All rows and Write share this one list, and every edit writes the whole list
                // back into e.Value.
                var items = SettingPickers.ParseMultipliers(e.Value).ToList();
                void Write() => e.Value = SettingPickers.SerializeMultipliers(items);
                // Only readable items get a row.
                foreach (var item in items.Where(i => i.Valid))
                {
                    var name = new ComboBox { ItemsSource = picker.Options, IsEditable = true, Text = item.Name, Width = 180 };
                    name.LostFocus += (_, _) => { item.Name = name.Text.Trim(); Write(); };
                    var amount = Box(SettingPickers.FormatMultiplier(item.Value));
                    amount.LostFocus += (_, _) =>
                    {
                        if (SettingPickers.TryReadMultiplier(amount.Text, out var v)) { item.Value = v; Write(); }
                        else Refuse(e, Lang.S("{0} is not a multiplier like 1.5.", amount.Text), () => amount.Text = SettingPickers.FormatMultiplier(item.Value));
                    };
                    // Removing an item rebuilds the page so its row goes away.
                    panel.Children.Add(Row(name, amount, Btn("×", () => { items.Remove(item); Write(); ShowPage(_page); })));
                }
                panel.Children.Add(Row(Btn(Lang.S("+ Add"), () =>
                {
                    // A new item takes the first option not used yet, with a multiplier of 1.
                    items.Add(new MultiplierItem { Name = SettingPickers.FirstUnused(picker.Options, items.Select(i => i.Name)), Value = 1 });
                    Write();
                    ShowPage(_page);
                })));
                break;
            case PickerKind.NameList:
                // Tokens are shown separated by commas; on leaving, the text is parsed and written
                // back in the serialized form.
                var list = Box(string.Join(", ", SettingPickers.ParseTokens(e.Value)));
                list.LostFocus += (_, _) => e.Value = SettingPickers.SerializeTokens(SettingPickers.ParseTokens(list.Text));
                panel.Children.Add(list);
                break;
            case PickerKind.RadialButtons:
                var radial = Box(e.Value);
                var preview = new StackPanel { Margin = new Thickness(12, 4, 0, 0) };
                // Preview reads e.Value rather than the box, which is why the focus handler
                // assigns the value before calling it.
                void Preview()
                {
                    preview.Children.Clear();
                    var buttons = SettingPickers.ParseRadialButtons(e.Value);
                    foreach (var slot in RadialPreview.Slots(buttons))
                        preview.Children.Add(Line(slot.Label + "  " + Lang.S(slot.Detail), "Muted", 11));
                    foreach (var bad in buttons.Where(b => !b.Valid))
                        preview.Children.Add(Line(Lang.S("Not read: {0}", bad.Raw), "Gold", 11));
                }
                radial.LostFocus += (_, _) => { e.Value = radial.Text; Preview(); };
                // Draws the preview once for the stored value before any edit.
                Preview();
                panel.Children.Add(radial);
                panel.Children.Add(preview);
                break;
        }
        // The picker's hint is added under every picker kind, when it has one.
        if (picker.Hint.Length > 0) panel.Children.Add(Line(Lang.S(picker.Hint), "Muted", 11));
        return panel;
    }

    // The setting stays as it was, and the status line says why.
    private void Refuse(ConfigEntry e, string why, Action putBack)
    {
        // e.Value is never changed here, so the message quotes the value the setting keeps.
        putBack();
        Status(why + " " + Lang.S("{0} stays {1}.", e.Key, e.Value));
    }

    private TextBox Box(string text) => new() { Text = text, MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 6, 2) };

    private CheckBox Check(string text, bool on, Action<bool> changed)
    {
        var box = new CheckBox { Content = text, IsChecked = on, Foreground = (System.Windows.Media.Brush)FindResource("Text"), Margin = new Thickness(0, 3, 12, 3) };
        // The handlers are attached after IsChecked is set, so building the box does not fire
        // them; they fire only on a user change.
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        return box;
    }

    // ----------------- Features -----------------

    private void BuildFeatures(StackPanel page)
    {
        var model = _model!;
        SearchBox.Visibility = Visibility.Visible;
        var version = ValheimLocator.InstalledModVersion(_gamePath) ?? model.ListVersion;
        // The ids of settings found new by What's new decide which features get the "new" mark.
        var newIds = WhatsNew.Check(_gamePath, version, model.Entries).New.Select(WhatsNew.Id);
        var states = FeatureCatalog.Build(model.Entries, newIds);

        // Every FeatureFilter value is offered, with the kept filter selected.
        var filter = new ComboBox { ItemsSource = Enum.GetValues<FeatureFilter>(), SelectedItem = _featureFilter, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        // The filter is stored in the field so the rebuilt page keeps it.
        filter.SelectionChanged += (_, _) => { _featureFilter = (FeatureFilter)filter.SelectedItem; ShowPage(_page); };
        page.Children.Add(filter);
        // The counts cover all features, not only those the filter and search let through.
        page.Children.Add(Line(Lang.S("{0} of {1} features are on; {2} are at the game's value.", FeatureCatalog.OnCount(states), states.Count, FeatureCatalog.AtGameValueCount(states)), "Muted"));

        // Both the filter and the search text narrow the list; typing in the search box rebuilds
        // this page.
        foreach (var s in FeatureCatalog.Select(states, _featureFilter, SearchBox.Text))
        {
            var body = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            body.Children.Add(Line(FeatureCatalog.GroupName(s.Feature.Group), "Muted", 11));
            body.Children.Add(Line(s.Feature.Name + (s.Changed ? "  ● " + Lang.S("changed") : "") + (s.IsNew ? "  " + Lang.S("new") : ""), "Gold", 14));
            body.Children.Add(Line(s.Feature.Line));
            // Only features with a toggle get an On box, and it writes the feature's main entry.
            if (s.HasToggle) body.Children.Add(Check(Lang.S("On"), s.On, on => s.Main.BoolValue = on));
            page.Children.Add(body);
        }
    }
}
