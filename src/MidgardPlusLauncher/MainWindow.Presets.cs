/*
 * Builds the Presets and What's new pages. Quick setups, saved presets and the quiz all change
 * _model's entries in memory, report a count on the status line and rebuild the current page with
 * ShowPage(_page), so the active marks refresh. Saved presets and their undo are kept per game
 * folder under an id from PresetStore.FolderId. Applying a saved preset first stores an undo
 * snapshot, and the undo button restores it and then removes it. What's new lists settings that
 * arrived since the seen version, turns setting keys in changelog lines into links to their cards,
 * and lets the seen version be moved forward, back or to a chosen version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MidgardPlusLauncher.Core;

namespace MidgardPlusLauncher;

// Presets (quick setups, my presets, the setup quiz) and What's new. Applying changes the settings
// in the window only; Save writes them.
public partial class MainWindow
{
    /// <summary>
    /// The leading space lets this follow a status sentence directly.
    /// </summary>
    private const string NotSavedYet = " Nothing is written until you press Save.";

    /// <summary>
    /// Only the Yes button counts as agreement.
    /// </summary>
    private bool Confirm(string text) =>
        MessageBox.Show(this, text, "MidgardPlus Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void BuildPresets(StackPanel page)
    {
        // Pages offers Presets only when _model is set, which is why the null-forgiving operator
        // holds here.
        var entries = _model!.Entries;
        SearchBox.Visibility = Visibility.Visible;
        // Typing a search replaces the whole page with matches from every section, because
        // BuildSection searches all entries when the query is not empty; the return keeps the
        // presets from showing under the results.
        if (SearchBox.Text.Trim().Length > 0) { BuildSection(page, ""); return; }
        page.Children.Add(Heading(Lang.S("Quick setups")));
        foreach (var preset in Preset.All())
        {
            // Presets that reset everything use their own active check; the others compare their
            // own values.
            bool active = preset.ResetsEverything ? preset.IsResetActive(entries) : preset.IsActive(entries);
            page.Children.Add(Line(Lang.S(preset.Name) + (active ? "  ● " + Lang.S("active") : ""), "Gold", 14));
            page.Children.Add(Line(Lang.S(preset.Blurb), "Muted"));
            page.Children.Add(Row(Btn(Lang.S("Apply ") + Lang.S(preset.Name), () =>
            {
                if (!Confirm(Lang.S("Apply {0}? It changes your settings here; nothing is written until you press Save.", Lang.S(preset.Name)))) return;
                // A reset reports no count; other presets report how many settings ApplyTo
                // changed.
                if (preset.ResetsEverything)
                {
                    _model.ResetAllToVanilla();
                    Status(Lang.S("Every setting is at its default.") + Lang.S(NotSavedYet));
                }
                else Status(Lang.S("{0} changed {1}.", Lang.S(preset.Name), Lang.Count(preset.ApplyTo(entries), "{0} setting", "{0} settings")) + Lang.S(NotSavedYet));
                ShowPage(_page);
            })));
        }

        // Presets and undo entries are stored under this folder id, so each game folder has its
        // own list.
        var id = PresetStore.FolderId(_gamePath);
        page.Children.Add(Heading(Lang.S("My presets")));
        // This one name box serves both Save and every Rename button below.
        var name = Box("");
        page.Children.Add(Row(name, Btn(Lang.S("Save these settings"), () => SavePreset(id, name.Text))));
        foreach (var saved in PresetStore.List(id))
        {
            // The summary reads "Section (n), ..." per section; when BySection gives nothing, the
            // line below says every setting is at the game's value.
            var summary = string.Join(", ", PresetStore.BySection(saved, entries, _model.Sections).Select(s => SettingsCheck.SectionName(s.Section) + " (" + s.Count + ")"));
            page.Children.Add(Line(saved.Name + (PresetStore.IsActive(saved, entries) ? "  ● " + Lang.S("active") : ""), "Gold", 14));
            page.Children.Add(Line(summary.Length > 0 ? summary : Lang.S("Every setting at the game's value"), "Muted"));
            page.Children.Add(Row(
                Btn(Lang.S("Apply"), () => ApplyPreset(id, saved)),
                Btn(Lang.S("Rename to the name above"), () => { if (!PresetStore.Rename(id, saved.Name, name.Text)) Status(PresetStore.LastSaveError); ShowPage(_page); }),
                Btn(Lang.S("Delete"), () => { if (Confirm(Lang.S("Delete the preset {0}?", saved.Name)) && !PresetStore.Delete(id, saved.Name)) Status(PresetStore.LastSaveError); ShowPage(_page); })));
        }
        // Only the most recent undo is offered.
        if (PresetStore.LatestUndo(id) is { } undo)
            page.Children.Add(Row(Btn(Lang.S("Undo the last preset ({0})", undo.Name), () =>
            {
                // Restore runs before PopUndo. If popping fails, its error replaces the restore
                // message, but the settings are already put back.
                Status(Lang.S("Put back {0}.", Lang.Count(PresetStore.Restore(undo, entries), "{0} setting", "{0} settings")) + Lang.S(NotSavedYet));
                if (!PresetStore.PopUndo(id)) Status(PresetStore.LastSaveError);
                ShowPage(_page);
            })));

        page.Children.Add(Heading(Lang.S("Setup quiz")));
        // The answers live only as long as this build; rebuilding the page starts a fresh
        // dictionary. Questions left unanswered have no key in it.
        var picked = new Dictionary<string, string>();
        foreach (var question in SetupQuiz.All())
        {
            var answers = new ComboBox { ItemsSource = question.Answers.Select(a => Lang.S(a.Label)).ToList(), Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
            // SelectedIndex maps back to the answer at the same position because ItemsSource was
            // built from question.Answers in that order.
            answers.SelectionChanged += (_, _) => picked[question.Key] = question.Answers[answers.SelectedIndex].Key;
            page.Children.Add(Line(Lang.S(question.Ask)));
            page.Children.Add(answers);
        }
        page.Children.Add(Row(Btn(Lang.S("Use these answers"), () =>
        {
            Status(Lang.S("The quiz set {0}.", Lang.Count(SetupQuiz.ApplyTo(entries, picked), "{0} setting", "{0} settings")) + Lang.S(NotSavedYet));
            ShowPage(_page);
        })));
    }

    private void SavePreset(string id, string name)
    {
        // The checks run in order: name, then confirmation for a replacement, then room. A
        // replacement never needs free room.
        if (!PresetStore.IsValidName(name)) { Status(Lang.S("Give the preset a name first.")); return; }
        if (PresetStore.Exists(id, name))
        {
            if (!Confirm(Lang.S("A preset called {0} is already there. Replace it?", PresetStore.CleanName(name)))) return;
        }
        else if (PresetStore.IsFull(id)) { Status(Lang.S("There is room for {0} presets. Delete one first.", PresetStore.PresetLimit)); return; }
        // The snapshot is stamped with the installed mod version, or with the model's list version
        // when none is found.
        var version = ValheimLocator.InstalledModVersion(_gamePath) ?? _model!.ListVersion;
        if (PresetStore.Save(id, PresetStore.Snapshot(name, _model!.Entries, version, DateTime.Now))) Status(Lang.S("Saved the preset {0}.", PresetStore.CleanName(name)));
        else Status(Lang.S("The preset could not be saved: {0}", PresetStore.LastSaveError));
        ShowPage(_page);
    }

    private void ApplyPreset(string id, SavedPreset preset)
    {
        var entries = _model!.Entries;
        // Plan only works out the changes; entries are not touched until Apply.
        var plan = PresetStore.Plan(preset, entries);
        if (plan.Changes.Count == 0) { Status(Lang.S("Your settings already match {0}.", preset.Name)); return; }
        // At most 20 lines of "Key: now → next" are shown, then "..."; with 23 changes, the first
        // 20 are listed, then "...".
        var list = string.Join("\n", plan.Changes.Take(20).Select(c => $"{c.Key}: {c.Now} → {c.Next}")) + (plan.Changes.Count > 20 ? "\n..." : "");
        if (!Confirm(Lang.S("{0} changes {1}:\n\n{2}\n\nApply it? The launcher keeps an undo.", preset.Name, Lang.Count(plan.Changes.Count, "{0} setting", "{0} settings"), list))) return;
        // The undo is stored before anything changes; if storing it fails, the preset is not
        // applied.
        if (!PresetStore.PushUndo(id, PresetStore.TakeUndo(preset.Name, entries, DateTime.Now))) { Status(PresetStore.LastSaveError); return; }
        Status(Lang.S("{0} changed {1}.", preset.Name, Lang.Count(PresetStore.Apply(preset, entries), "{0} setting", "{0} settings")) + Lang.S(NotSavedYet));
        ShowPage(_page);
    }

    // ----------------- What's new -----------------

    private WhatsNewResult CheckWhatsNew() =>
        WhatsNew.Check(_gamePath, ValheimLocator.InstalledModVersion(_gamePath) ?? _model!.ListVersion, _model!.Entries);

    private void BuildWhatsNew(StackPanel page)
    {
        var entries = _model!.Entries;
        // The result carries the new entries, the version last seen and the installed version,
        // which the buttons below reuse.
        var result = CheckWhatsNew();
        page.Children.Add(Heading(Lang.S("New settings")));
        if (result.New.Count == 0) page.Children.Add(Line(Lang.S("No settings came since MidgardPlus {0}.", result.SeenVersion), "Muted"));
        else
        {
            // The new settings are grouped by section into a single summary line before the list
            // of keys.
            page.Children.Add(Line(WhatsNew.SectionSummary(WhatsNew.BySection(result.New, _model.Sections), s => Lang.S(SettingsCheck.SectionName(s))), "Muted"));
            // Each new key gets a Show button that opens its card.
            foreach (var e in result.New) page.Children.Add(Row(Line(e.Key), Btn(Lang.S("Show"), () => ShowCard(e))));
        }

        page.Children.Add(Heading(Lang.S("Changelog")));
        var keys = entries.Select(e => e.Key).ToList();
        // Releases are read for the range between the seen version and the installed one.
        foreach (var release in WhatsNew.ReadInstalled(_gamePath, result.SeenVersion, result.ModVersion, keepCode: true))
        {
            page.Children.Add(Line("MidgardPlus " + release.Version, "Gold", 14));
            foreach (var line in release.Lines)
            {
                var text = Line("");
                foreach (var span in WhatsNew.LinkSettings(line, keys))
                {
                    // Spans with no key are plain text; only spans that name a setting become
                    // links.
                    if (span.Key is null) { text.Inlines.Add(new Run(span.Text)); continue; }
                    var link = new Hyperlink(new Run(span.Text));
                    // The entry is looked up ignoring case, and the handler below captures it, so
                    // each link opens its own card.
                    var entry = entries.First(e => string.Equals(e.Key, span.Key, StringComparison.OrdinalIgnoreCase));
                    link.Click += (_, _) => ShowCard(entry);
                    text.Inlines.Add(link);
                }
                page.Children.Add(text);
            }
        }

        // Lists the installed versions for "Show changes since".
        var versions = new ComboBox { ItemsSource = WhatsNew.InstalledVersions(_gamePath), Width = 120 };
        page.Children.Add(Row(
            Btn(Lang.S("Mark as seen"), () => { if (!WhatsNew.MarkSeen(_gamePath, result.ModVersion, entries)) Status(WhatsNew.LastSaveError); ShowPage(_page); }),
            Btn(Lang.S("Step back"), () => { if (WhatsNew.CanMarkNotSeen(_gamePath) && !WhatsNew.MarkNotSeen(_gamePath)) Status(WhatsNew.LastSaveError); ShowPage(_page); }),
            versions,
            Btn(Lang.S("Show changes since"), () => { if (versions.SelectedItem is string v && !WhatsNew.ShowSince(_gamePath, v)) Status(WhatsNew.LastSaveError); ShowPage(_page); })));
    }

    // The setting's section page, scrolled to its card.
    private void ShowCard(ConfigEntry e)
    {
        // The search is cleared first because BuildSection shows search results, not the section,
        // while a query is present.
        SearchBox.Text = "";
        ShowPage(SectionKey(e.Section));
        // Target looks for the Border tagged "card:" plus the key; when scope or basic view hides
        // the card it returns null and nothing scrolls.
        Target("card", e.Key)?.BringIntoView();
    }
}
