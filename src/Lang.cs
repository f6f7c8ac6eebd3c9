using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// Every sentence the launcher says, in English and Russian.
///
/// The code asks for S("...") with the English text, and Russian asks the
/// table. A sentence with no Russian entry says its English. T("key") looks a
/// sentence up by its key.
///
/// The language is saved in the state file under "language". On first run it
/// takes the system language, and the in-launcher Language picker rewrites it.
/// </summary>
public static partial class Lang
{
    public const string English = "en";
    public const string Russian = "ru";
    public const string StateKey = "language";
    public const string SettingsResource = "MidgardPlusLauncher.Core.settings-ru.json";

    /// <summary>Where the state file lives. Tests change it.</summary>
    public static string StorePath
    {
        get => _storeOverride ?? TourState.DefaultStore;
        // Setting null goes back to the default store.
        set => _storeOverride = value;
    }

    private static string? _storeOverride;

    /// <summary>English sentences by key.</summary>
    public static readonly IReadOnlyDictionary<string, string> En;

    /// <summary>Russian sentences by key.</summary>
    public static readonly IReadOnlyDictionary<string, string> Ru;

    private static Dictionary<string, string>? _ruByEnglish;

    static Lang()
    {
        // Keys compare ordinally, so case and spacing must match exactly.
        En = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["dlg.chooseGameFirst"] = "Choose your Valheim folder on Home first: the one with valheim.exe in it.",
            ["dlg.chooseServerFirst"] = "Choose your server's folder on Home first: the one with valheim_server.exe in it.",
            ["busy.installing"] = "Installing MidgardPlus",
            ["busy.starting"] = "Starting...",
            ["status.installDone.game"] = "MidgardPlus is installed. Press Play to start Valheim with it.",
            ["status.installDone.server"] = "MidgardPlus is installed on the server. Start the server the way you always do; the mod loads with it.",
            ["dlg.installFailed"] = "The install did not finish: {0}\n\nNothing half-done was left in the game folder. Check your connection and try again.",
            ["status.installFailed"] = "The install did not finish.",
            ["shortcut.place.StartMenu"] = "Start menu",
            ["shortcut.place.Desktop"] = "desktop",
            ["shortcut.place.Taskbar"] = "taskbar",
            ["shortcut.place.StartPins"] = "Start pin",
            ["doing.installing"] = "installing",
            ["doing.playing"] = "playing",
        };
        // Every key here should also be in En. Otherwise Has reports it missing and S never finds
        // it through the English sentence.
        Ru = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["dlg.chooseGameFirst"] = "Сначала выбери папку Valheim на главной: ту, где лежит valheim.exe.",
            ["dlg.chooseServerFirst"] = "Сначала выбери папку сервера на главной: ту, где лежит valheim_server.exe.",
            ["busy.installing"] = "Установка MidgardPlus",
            ["busy.starting"] = "Начинаем...",
            ["status.installDone.game"] = "MidgardPlus установлен. Нажми «Играть», чтобы запустить Valheim с ним.",
            ["status.installDone.server"] = "MidgardPlus установлен на сервер. Запусти сервер как обычно, мод загрузится вместе с ним.",
            ["dlg.installFailed"] = "Установка не завершилась: {0}\n\nНичего недоделанного в папке игры не осталось. Проверь соединение и попробуй ещё раз.",
            ["status.installFailed"] = "Установка не завершилась.",
            ["shortcut.place.StartMenu"] = "меню «Пуск»",
            ["shortcut.place.Desktop"] = "рабочий стол",
            ["shortcut.place.Taskbar"] = "панель задач",
            ["shortcut.place.StartPins"] = "закрепление в «Пуске»",
            ["doing.installing"] = "установкой",
            ["doing.playing"] = "игрой",
        };
        var features = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in FeatureCatalog.All)
        {
            // TryAdd keeps the first Russian text for an English name or line that several
            // features share, instead of throwing on the duplicate.
            features.TryAdd(f.NameEn, f.NameRu);
            features.TryAdd(f.LineEn, f.LineRu);
        }
        // GroupsRu is read at every index of Groups, so it needs at least as many entries. If this
        // throws, the static constructor fails, and every later use of Lang throws
        // TypeInitializationException.
        for (int i = 0; i < FeatureCatalog.Groups.Count; i++) features.TryAdd(FeatureCatalog.Groups[i], FeatureCatalog.GroupsRu[i]);
        RuFeatureText = features;
        RuScopeText = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["All"] = "Все",
            ["Server"] = "Сервер",
            ["Yours"] = "Твои",
            ["Follows the server"] = "Как на сервере",
            ["Keys"] = "Клавиши",
            ["Other settings"] = "Другие настройки",
        };
    }

    /// <summary>Which language the next window is drawn in.</summary>
    public static string Current { get; private set; } = English;

    /// <summary>True when the language is Russian.</summary>
    public static bool IsRussian => Current == Russian;

    /// <summary>"ru" for Russian, "en" for anything else, including null.</summary>
    public static string Normalize(string? code) =>
        string.Equals(code?.Trim(), Russian, StringComparison.OrdinalIgnoreCase)
            ? Russian
            : English;

    /// <summary>
    /// The language saved in state.json, or null when none is saved yet
    /// (fresh install, unreadable file).
    /// </summary>
    public static string? Saved(string? store = null)
    {
        // A missing key gives null, and `as JsonValue` also turns an object or array value into
        // null. Both count as no saved choice.
        var language = LoadState(store ?? StorePath)[StateKey] as JsonValue;
        // A non-string value or a blank string counts as nothing saved, so Read falls back to the
        // system language. Any other string is normalized, so a saved "de" reads back as English,
        // not null.
        return language is not null && language.TryGetValue(out string? value) && !string.IsNullOrWhiteSpace(value)
            ? Normalize(value)
            : null;
    }

    /// <summary>A language from a .NET two-letter name such as "ru".</summary>
    public static string FromCulture(string twoLetterName) =>
        string.Equals(twoLetterName?.Trim(), Russian, StringComparison.OrdinalIgnoreCase)
            ? Russian
            : English;

    /// <summary>The operating system's two-letter language name, English when unknown.</summary>
    public static string SystemCulture()
    {
        try
        {
            // The invariant culture reports "iv", which FromCulture turns into English.
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }
        catch
        {
            // This returns the English code itself, which FromCulture also treats as English.
            return English;
        }
    }

    /// <summary>
    /// What the next window is drawn in: the saved choice, or on a fresh
    /// install the language the operating system is set to, Russian on a
    /// Russian system and English on anything else. Reads the file.
    /// </summary>
    public static string Read(string? store = null) => Read(store, SystemCulture());

    /// <summary>Read with the system language passed in, so tests do not depend on the machine.</summary>
    public static string Read(string? store, string cultureTwoLetterName) =>
        Saved(store) ?? FromCulture(cultureTwoLetterName);

    /// <summary>
    /// Reads the choice into Current for this launch, returns what Current is.
    /// </summary>
    public static string Load(string? store = null) => Load(store, SystemCulture());

    public static string Load(string? store, string cultureTwoLetterName)
    {
        // A saved choice always beats the system language; the culture only decides when nothing
        // valid is saved.
        Current = Read(store, cultureTwoLetterName);
        return Current;
    }

    /// <summary>
    /// Saves the choice under "language" in state.json, keeping every other
    /// field, and puts it in effect right away so strings asked for afterwards
    /// match the saved file. Windows already built keep the language they were
    /// drawn in. Returns whether the file could be written.
    /// </summary>
    public static bool Set(string code, string? store = null)
    {
        // Current changes before the write, so when the write fails and this returns false, the
        // new language is still in effect for this session.
        Current = Normalize(code);
        string path = store ?? StorePath;
        // LoadState returns an empty object when the file is missing or cannot be read or parsed.
        // Writing then replaces that file with one that holds only "language"; other fields
        // survive only when the file parsed.
        var state = LoadState(path);
        state[StateKey] = Current;
        try
        {
            // The path needs a directory part. For a bare file name, GetDirectoryName gives an
            // empty string, CreateDirectory throws, and Set returns false.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(
                path,
                state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Puts a language in effect for the launcher that is open right now,
    /// without saving it.
    /// </summary>
    public static void UseForThisSession(string code)
    {
        // Nothing is written, so the next launch reads the saved or system language again.
        Current = Normalize(code);
    }

    /// <summary>
    /// The state file as a JSON object, empty when it is missing or cannot be read.
    /// </summary>
    private static JsonObject LoadState(string path)
    {
        try
        {
            // A file whose top level is valid JSON but not an object, such as an array, is treated
            // like a missing file.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject state)
            {
                return state;
            }
        }
        catch
        {
        }
        // A new object is returned each time, so callers can add to it without touching a shared
        // instance.
        return [];
    }

    /// <summary>Whether a key has an English sentence.</summary>
    public static bool Has(string key) => En.ContainsKey(key);

    /// <summary>Formats a message for the language in effect, falling back to English.</summary>
    public static string T(string key, params object[] args) => For(Current, key, args);

    /// <summary>
    /// The sentence for a key in the language in effect: Russian when it is
    /// in effect and has one, else English, else the fallback.
    /// </summary>
    public static string Or(string key, string fallback) =>
        Current == Russian && Ru.TryGetValue(key, out string? ru) ? ru : En.TryGetValue(key, out string? en) ? en : fallback;

    /// <summary>Formats a message for a given language, falling back to English.</summary>
    public static string For(string lang, string key, params object[] args)
    {
        string? pattern = null;
        if (Normalize(lang) == Russian)
        {
            Ru.TryGetValue(key, out pattern);
        }
        // With no English entry either, the key itself is shown. A missing translation shows up as
        // its key, not as an empty string.
        pattern ??= En.TryGetValue(key, out var english) ? english : key;
        // With no args, the pattern comes back untouched. Placeholders like "{0}" stay literal and
        // doubled braces are not unescaped.
        if (args is null || args.Length == 0)
        {
            return pattern;
        }
        try
        {
            // The invariant culture formats numbers the same in both languages; for example, 1.5
            // prints with a dot even in Russian.
            return string.Format(CultureInfo.InvariantCulture, pattern, args);
        }
        catch (FormatException)
        {
            // A pattern whose placeholders do not fit args, such as {1} with a single argument,
            // comes back unformatted instead of throwing.
            return pattern;
        }
    }

    /// <summary>
    /// Which Russian plural form a count of n takes: "one" for 1, 21 and
    /// anything else ending in 1 that is not 11, "few" for 2 to 4, 22 to 24
    /// and anything else ending in 2 to 4 that is not 12 to 14, and "many"
    /// for everything else. English only tells one from the rest.
    /// </summary>
    public static string PluralForm(string lang, int n)
    {
        // English and everything else it might be: just singular and plural.
        if (Normalize(lang) != Russian)
        {
            // In English, only exactly 1 is singular, so 0 and -1 both take "many".
            return n == 1 ? "one" : "many";
        }
        // Math.Abs throws OverflowException for int.MinValue. Any other negative count takes the
        // form of its absolute value, so -21 is "one".
        int a = Math.Abs(n) % 10;
        int b = Math.Abs(n) % 100;
        // The "few" test is a single pattern on b: few when a is 2 to 4 and b is outside 12 to 14.
        // For example, 22 gives a=2, b=22, so "few"; 12 gives b=12, so "many"; 111 gives a=1,
        // b=11, so "many"; 101 gives "one"; 0 gives "many".
        return a == 1 && b != 11
            ? "one"
            : a is >= 2 and <= 4 && b is < 12 or > 14
                ? "few"
                : "many";
    }

    /// <summary>
    /// Formats a count message whose key set is key + "." + PluralForm("one" /
    /// "few" / "many"), filled with n.
    /// </summary>
    public static string N(int n, string key)
    {
        // The key gets ".one", ".few" or ".many" appended. English only ever asks for ".one" or
        // ".many", so English entries need no ".few" key, but Russian ones do.
        return For(Current, key + "." + PluralForm(Current, n), n);
    }

    /// <summary>
    /// The description of a settings field: the bundled Russian one when
    /// Russian is in effect and has a non-blank entry, else the English text
    /// given.
    /// </summary>
    public static string SettingDescription(string key, string english)
    {
        // A Russian entry that is empty or only whitespace counts as missing, so the English
        // description shows instead.
        return Current == Russian && SettingsRu.TryGetValue(key, out string? ru) && !string.IsNullOrWhiteSpace(ru)
            ? ru
            : english;
    }

    private static IReadOnlyDictionary<string, string>? _settingsRu;

    /// <summary>The bundled Russian settings table, read once, empty if the resource went missing.</summary>
    public static IReadOnlyDictionary<string, string> SettingsRu =>
        _settingsRu ??= LoadSettingsRu();

    private static IReadOnlyDictionary<string, string> LoadSettingsRu()
    {
        try
        {
            // The resource name must match SettingsResource exactly. When no resource has that
            // name, the stream is null and the table stays empty.
            using var stream = typeof(Lang).Assembly.GetManifestResourceStream(SettingsResource);
            if (stream is not null)
            {
                return ParseSettings(stream);
            }
        }
        catch
        {
        }
        // This uses the same ignore-case comparer as ParseSettings, so lookups behave the same
        // whether or not the resource loaded.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads a {"key": "Russian comment"} object, ignoring anything that is
    /// not a string.
    /// </summary>
    public static Dictionary<string, string> ParseSettings(Stream stream)
    {
        // Keys compare ignoring case, so "Foo" and "foo" name one setting.
        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (JsonNode.Parse(stream) is JsonObject root)
        {
            foreach (var pair in root)
            {
                // Numbers, booleans, nulls, objects and arrays are skipped.
                if (pair.Value is JsonValue value && value.TryGetValue(out string? text))
                {
                    // Keys that differ only by case overwrite each other; the later one in the
                    // file wins.
                    table[pair.Key] = text;
                }
            }
        }
        return table;
    }

    /// <summary>
    /// TryAdd means the first table wins. For RuPlural, CheckPlural's entries win over any key the
    /// second table repeats, and for RuText, CheckText's entries win.
    /// </summary>
    private static Dictionary<string, T> Joined<T>(Dictionary<string, T> main, Dictionary<string, T> extra)
    {
        foreach (var pair in extra)
        {
            main.TryAdd(pair.Key, pair.Value);
        }
        return main;
    }

    /// <summary>
    /// Russian plural forms of English count sentences, keyed by the English
    /// sentence for more than one: the "one", "few" and "many" forms in that
    /// order. <see cref="Count"/> picks the form.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> RuPlural = Joined(CheckPlural(), WindowPlural());

    private static Dictionary<string, string[]> CheckPlural()
    {
        var table = new Dictionary<string, string[]>(StringComparer.Ordinal);
        table["{0} problems"] = ["{0} проблема", "{0} проблемы", "{0} проблем"];
        table["{0} warnings"] = ["{0} предупреждение", "{0} предупреждения", "{0} предупреждений"];
        table["{0} settings changed from vanilla"] = ["{0} настройка отличается от ванили", "{0} настройки отличаются от ванили", "{0} настроек отличаются от ванили"];
        table["Settings: {0} problems"] = ["Настройки: {0} проблема", "Настройки: {0} проблемы", "Настройки: {0} проблем"];
        table["Settings: {0} warnings"] = ["Настройки: {0} предупреждение", "Настройки: {0} предупреждения", "Настройки: {0} предупреждений"];
        table["{0} old settings to tidy up"] = ["{0} старая настройка, которую можно убрать", "{0} старые настройки, которые можно убрать", "{0} старых настроек, которые можно убрать"];
        // All three forms are the same because nothing here inflects with the count. All three are
        // still needed, because Count falls back to English unless it finds exactly three forms.
        table["{0} far from the game's balance"] = ["{0} далеко от баланса игры", "{0} далеко от баланса игры", "{0} далеко от баланса игры"];
        table["Settings: {0} to tidy up"] = ["Настройки: убрать {0}", "Настройки: убрать {0}", "Настройки: убрать {0}"];
        table["{0} to tidy up"] = ["убрать: {0}", "убрать: {0}", "убрать: {0}"];
        table["{0} changes"] = ["{0} изменение", "{0} изменения", "{0} изменений"];
        table["{0} settings to change"] = ["{0} настройка к изменению", "{0} настройки к изменению", "{0} настроек к изменению"];
        return table;
    }

    /// <summary>Further Russian translations of English sentences, looked up by S().</summary>
    public static readonly IReadOnlyDictionary<string, string> RuFeatureText;

    /// <summary>Further Russian translations of English sentences, looked up by S().</summary>
    public static readonly IReadOnlyDictionary<string, string> RuScopeText;

    /// <summary>
    /// Russian translations of the English sentences of the settings check,
    /// looked up by S().
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RuText = Joined(CheckText(), WindowText());

    private static Dictionary<string, string> CheckText()
    {
        var t = new Dictionary<string, string>(StringComparer.Ordinal);
        t["{0} missing"] = "не хватает: {0}";
        t["(empty)"] = "(пусто)";
        t["hidden, {0} characters"] = "скрыто, символов: {0}";
        t["Written {0} times. The game uses the last one."] = "Встречается в файле несколько раз: {0}. Игра берёт последнее значение.";
        t["(not in the file)"] = "(нет в файле)";
        t["Add it at vanilla."] = "Добавить с ванильным значением.";
        t["Add it at its default, because Settings added by updates start off is off."] = "Добавить со значением по умолчанию, потому что Settings added by updates start off выключена.";
        t["Vanilla is {0}."] = "В ванили: {0}.";
        t["Follows the server when you're connected."] = "Пока ты на сервере, берётся значение сервера.";
        t["The installed MidgardPlus no longer has this setting."] = "В установленном MidgardPlus такой настройки больше нет.";
        t["Not true or false."] = "Это не true и не false.";
        t["Not one of the allowed values: {0}."] = "Такого значения нет среди допустимых: {0}.";
        t["Not a number."] = "Это не число.";
        t["Not a whole number."] = "Это не целое число.";
        t["Below the lowest allowed value, {0}."] = "Меньше наименьшего допустимого значения, {0}.";
        t["Above the highest allowed value, {0}."] = "Больше наибольшего допустимого значения, {0}.";
        t["Every click can dig or level up to {0} spots at once."] = "Один клик может копать или выравнивать до {0} мест сразу.";
        t["Every click can plant up to {0} plants at once."] = "Один клик может посадить до {0} растений сразу.";
        t["Every click can place up to {0} pieces at once."] = "Один клик может поставить до {0} построек сразу.";
        t[" That goes for every player on this server."] = " Это касается каждого игрока на сервере.";
        t["0 switches this off completely."] = "0 выключает это полностью.";
        t["{0} times is far from the game's balance."] = "В {0} раз, это далеко от баланса игры.";
        t["Everyone builds without using materials."] = "Все строят без материалов.";
        t["Pieces need no support, so builds can float in the air."] = "Постройкам не нужна опора, так что они могут висеть в воздухе.";
        t["Players on this server keep their own options, old defaults included."] = "Игроки на этом сервере остаются со своими опциями, включая старые значения по умолчанию.";
        t["The link ({0}) does not look like a Discord webhook link, so nothing gets posted."] = "Ссылка ({0}) не похожа на вебхук Discord, поэтому ничего не публикуется.";
        t["{0}: add at {1}"] = "{0}: добавить со значением {1}";
        t["{0}: remove"] = "{0}: удалить";
        t["{0}: keep only the last one ({1})"] = "{0}: оставить только последнюю ({1})";
        t["{0}: {1} to {2}"] = "{0}: {1} на {2}";
        t["Could not copy {0} to midgardplus-backups, so nothing was written."] = "Не удалось скопировать {0} в midgardplus-backups, поэтому ничего не записано.";
        t["Settings: {0} missing"] = "Настройки: не хватает {0}";
        t["Settings: no problems"] = "Настройки: без проблем";
        t["Opens Check my settings."] = "Открывает проверку настроек.";
        t["no problems"] = "без проблем";
        t["Check my settings"] = "Проверить мои настройки";
        t["Reads midgardplus.cfg against the settings the installed MidgardPlus has: values that are not allowed, settings that are missing or no longer exist, and everything changed from vanilla. Nothing is written until you press a fix."] = "Сверяет midgardplus.cfg со списком настроек установленного MidgardPlus: недопустимые значения, настройки, которых не хватает или больше нет, и всё, что отличается от ванили. Пока не нажмёшь исправление, ничего не записывается.";
        t["There is no midgardplus.cfg here yet, so there is nothing to check. It appears when you press Save or start the game once."] = "Здесь пока нет midgardplus.cfg, так что проверять нечего. Он появится, когда нажмёшь Сохранить или один раз запустишь игру.";
        t["Check again"] = "Проверить снова";
        t["Fix all problems"] = "Исправить все проблемы";
        t["Fix and tidy up"] = "Исправить и прибрать";
        t["Old settings to tidy up"] = "Старые настройки, которые можно убрать";
        t["Left over from an older version. They do nothing and cause no harm. Fix and tidy up removes them after a backup."] = "Остались от старой версии. Они ни на что не влияют и ничему не мешают. Исправить и прибрать удаляет их, сначала сделав копию.";
        t["Far from the game's balance"] = "Далеко от баланса игры";
        t["Allowed and working, just far from how the game plays. Fix and tidy up leaves these alone, so only change the ones you did not mean."] = "Допустимо и работает, просто далеко от того, как задумана игра. Исправить и прибрать их не трогает, так что поменяй только те, что поставил не нарочно.";
        t["Hide the details"] = "Скрыть подробности";
        t["Show the details"] = "Показать подробности";
        t["Values that are not allowed"] = "Недопустимые значения";
        t["The game throws these away and uses the default instead. The fix sets the nearest allowed value, or vanilla."] = "Игра их отбрасывает и берёт значение по умолчанию. Исправление ставит ближайшее допустимое значение или ванильное.";
        t["Settings missing from the file"] = "Настройки, которых нет в файле";
        t["The installed MidgardPlus has these, but midgardplus.cfg does not. The fix adds them at vanilla, or at their default when Settings added by updates start off is off."] = "Они есть в установленном MidgardPlus, но не в midgardplus.cfg. Исправление добавляет их с ванильными значениями или со значениями по умолчанию, если Settings added by updates start off выключена.";
        t["Settings the mod no longer has"] = "Настройки, которых в моде больше нет";
        t["Left over from an older version, they do nothing. The fix removes them after a backup."] = "Остались от старой версии и ни на что не влияют. Исправление удаляет их, сначала сделав копию.";
        t["Settings written more than once"] = "Настройки, записанные несколько раз";
        t["The game uses the last one, and the others only confuse. The fix keeps just the last one."] = "Игра берёт последнюю, остальные только путают. Исправление оставляет только последнюю.";
        t["Worth a second look"] = "Стоит проверить";
        t["Allowed, but often a mistake. Fix all problems leaves these alone, so change the ones you did not mean."] = "Допустимо, но часто это ошибка. Исправить все проблемы их не трогает, так что поменяй те, что поставил не нарочно.";
        t["Turned on or changed from vanilla"] = "Включено или изменено относительно ванили";
        t["Every setting that is not at its vanilla value, with the vanilla value next to it. Nothing here is wrong, it is what makes your game different."] = "Каждая настройка не на ванильном значении, и рядом ванильное значение. Ошибок здесь нет, это то, чем твоя игра отличается.";
        t["Follows the server when you're connected"] = "Берётся с сервера, пока ты на нём";
        t["Your own options that a MidgardPlus 1.9.37 or newer server sets for you while you are on it, when it has Server controls player options on. Your own values come back when you leave."] = "Твои собственные опции, которые сервер с MidgardPlus 1.9.37 или новее задаёт тебе, пока ты на нём, если у него включена Server controls player options. Когда выходишь, возвращаются твои значения.";
        t["Set all of these back to vanilla"] = "Вернуть все эти к ванили";
        t["Add all of them"] = "Добавить все";
        t["Remove"] = "Удалить";
        t["Keep the last one"] = "Оставить последнюю";
        t["Set to {0}"] = "Поставить {0}";
        t["Back to vanilla"] = "Вернуть к ванили";
        t["fixing settings"] = "исправление настроек";
        t["Write {0} to midgardplus.cfg?\n\n{1}\n\nA copy of the file goes to midgardplus-backups first."] = "Записать в midgardplus.cfg: {0}?\n\n{1}\n\nСначала копия файла уйдёт в midgardplus-backups.";
        t["Wrote {0}. The file as it was is in {1}."] = "Записано: {0}. Файл в прежнем виде лежит в {1}.";
        t["New settings are not in midgardplus.cfg yet"] = "Новых настроек пока нет в midgardplus.cfg";
        t["The installed MidgardPlus has settings your file does not. Add them now at vanilla, so nothing new switches itself on. If the game starts first, it writes them at their defaults."] = "В установленном MidgardPlus есть настройки, которых нет в твоём файле. Добавь их сейчас с ванильными значениями, чтобы ничего нового не включилось само. Если игра запустится раньше, она запишет их со значениями по умолчанию.";
        t["Add the new settings"] = "Добавить новые настройки";
        t["adding the new settings"] = "добавление новых настроек";
        t["Added {0} to midgardplus.cfg at vanilla."] = "В midgardplus.cfg добавлено с ванильными значениями: {0}.";
        t["turning everything off"] = "выключение всего";
        t["Everything is already at vanilla."] = "Всё уже на ванильных значениях.";
        t["Everything off (vanilla) changes {0}:\n\n{1}\n\nKey bindings, Panel scale, Radial menu extras, the language and the Discord settings stay as they are. A copy of midgardplus.cfg goes to midgardplus-backups first. Write it now?"] = "Всё выключено (ваниль) изменит: {0}.\n\n{1}\n\nПривязки клавиш, Panel scale, Radial menu extras, язык и настройки Discord останутся как есть. Сначала копия midgardplus.cfg уйдёт в midgardplus-backups. Записать сейчас?";
        t["Everything off: {0} back to vanilla."] = "Всё выключено, к ванили возвращено: {0}.";
        t["Everything on the rented server is already at vanilla."] = "На арендованном сервере всё уже на ванильных значениях.";
        t["Everything off (vanilla) changes {0} on the rented server:\n\n{1}\n\nKey bindings, Panel scale, Radial menu extras, the language and the Discord settings stay as they are."] = "Всё выключено (ваниль) изменит на арендованном сервере: {0}.\n\n{1}\n\nПривязки клавиш, Panel scale, Radial menu extras, язык и настройки Discord останутся как есть.";
        t["Check the server's settings"] = "Проверить настройки сервера";
        t["Reads midgardplus.cfg on the server against the settings of the MidgardPlus installed there, and shows what is wrong, missing or changed from vanilla. Fixes are written to the server, and its old file is kept beside it as midgardplus.cfg.launcher-backup."] = "Сверяет midgardplus.cfg на сервере со списком настроек установленного там MidgardPlus и показывает, что не так, чего не хватает и что отличается от ванили. Исправления записываются на сервер, а старый файл остаётся рядом как midgardplus.cfg.launcher-backup.";
        t["The server has no midgardplus.cfg yet, so there is nothing to check."] = "На сервере пока нет midgardplus.cfg, так что проверять нечего.";
        t["The server has no settings list from MidgardPlus 1.8.1 or newer, so missing and unknown settings are not checked."] = "На сервере нет списка настроек от MidgardPlus 1.8.1 или новее, поэтому недостающие и лишние настройки не проверяются.";
        t["The MidgardPlus on the server has settings its file does not. Add them now at vanilla, so nothing new switches itself on."] = "В MidgardPlus на сервере есть настройки, которых нет в его файле. Добавь их сейчас с ванильными значениями, чтобы ничего нового не включилось само.";
        t["Reading the server's settings"] = "Читаю настройки сервера";
        t["Settings on {0}: {1}."] = "Настройки на {0}: {1}.";
        t["Could not read the server's settings: {0}"] = "Не удалось прочитать настройки сервера: {0}";
        t["Write {0} to midgardplus.cfg on the rented server?\n\n{1}\n\nServer: {2}   {3}\nThe server's old file is kept beside it as midgardplus.cfg.launcher-backup."] = "Записать в midgardplus.cfg на арендованном сервере: {0}?\n\n{1}\n\nСервер: {2}   {3}\nСтарый файл сервера останется рядом как midgardplus.cfg.launcher-backup.";
        t["Fixing the server's settings"] = "Исправляю настройки сервера";
        // Russian texts may reorder placeholders, as here with {1} before {0}. They must not use
        // an index the English call does not pass, or Format returns the raw text.
        t["Wrote {0} to {1}. A running server picks most of them up within seconds, and a restart always does."] = "Записано на {1}: {0}. Работающий сервер подхватывает большую часть за несколько секунд, а после перезапуска всё.";
        t["Could not write the server's settings:\n\n{0}"] = "Не удалось записать настройки сервера:\n\n{0}";
        t["{0} from the new MidgardPlus are not in midgardplus.cfg yet. Press the Settings button at the bottom to add them at vanilla."] = "Из нового MidgardPlus пока нет в midgardplus.cfg: {0}. Нажми кнопку Настройки внизу, чтобы добавить их с ванильными значениями.";
        t["Changes {0} now. Key bindings, Panel scale, Radial menu extras, the language and the Discord settings stay as they are."] = "Сейчас изменит: {0}. Привязки клавиш, Panel scale, Radial menu extras, язык и настройки Discord останутся как есть.";
        t["Sets every setting on {0} to vanilla, except key bindings, Panel scale, Radial menu extras, the language and Discord."] = "Ставит каждую настройку на {0} на ванильное значение, кроме привязок клавиш, Panel scale, Radial menu extras, языка и Discord.";
        t["Settings check"] = "Проверка настроек";
        return t;
    }

    /// <summary>
    /// Formats an English sentence for display: whichever Russian translation
    /// the table holds, or the sentence itself, filled with args either way.
    /// </summary>
    public static string S(string english, params object[] args)
    {
        string text = english;
        // In English, the sentence passed in is both the lookup key and the text shown.
        if (Current == Russian)
        {
            text = RussianFor(english) ?? english;
        }
        return Format(text, args);
    }

    /// <summary>The Russian translation of an English sentence, null when none is known.</summary>
    public static string? RussianFor(string english)
    {
        // The order of lookups decides which translation wins when the same English sentence is in
        // more than one table: RuText, then RuFeatureText, then RuScopeText, then the En/Ru pair.
        if (RuText.TryGetValue(english, out string? phrase))
        {
            return phrase;
        }
        if (RuFeatureText.TryGetValue(english, out phrase))
        {
            return phrase;
        }
        if (RuScopeText.TryGetValue(english, out phrase))
        {
            return phrase;
        }
        // The reverse map is built on the first sentence none of the three tables above knows. It
        // is built from En and Ru once and then reused. A key that is in Ru but not in En never
        // gets into it, so S cannot reach it; only T, Or and For can.
        if (_ruByEnglish is null)
        {
            var reverse = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in En)
            {
                if (Ru.TryGetValue(pair.Key, out string? phraseRu))
                {
                    // Two keys with the same English sentence keep only one Russian text here.
                    reverse.TryAdd(pair.Value, phraseRu);
                }
            }
            _ruByEnglish = reverse;
        }
        return _ruByEnglish.TryGetValue(english, out phrase) ? phrase : null;
    }

    /// <summary>
    /// Formats a count sentence: the English one/many pair for a number 1
    /// and any other, with n filled in, or in Russian the table's plural
    /// form for n when the many sentence has one.
    /// </summary>
    public static string Count(int n, string englishOne, string englishMany)
    {
        // The lookup uses the English plural sentence as its key, compared ordinally, so the text
        // passed as englishMany must match the table key character for character.
        if (Current == Russian && RuPlural.TryGetValue(englishMany, out var forms) && forms.Length == 3)
        {
            string form = PluralForm(Russian, n);
            // Forms are ordered one, few, many, matching PluralForm's answers.
            string sentence = form == "one" ? forms[0] : form == "few" ? forms[1] : forms[2];
            return Format(sentence, n);
        }
        // English picks the singular only for exactly 1, so 0 reads as plural.
        return Format(n == 1 ? englishOne : englishMany, n);
    }

    private static string Format(string text, params object[] args)
    {
        if (args is null || args.Length == 0)
        {
            return text;
        }
        try
        {
            // This is the same rule as in For: invariant culture, and on a FormatException the
            // unfilled text.
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }
}

/// <summary>
/// Version information of an executable file.
/// </summary>
/// <param name="ProductName">The file's product name.</param>
/// <param name="CompanyName">The file's company name.</param>
/// <param name="FileVersion">The file's version.</param>
public sealed record ExeInfo(string ProductName, string CompanyName, string FileVersion);
