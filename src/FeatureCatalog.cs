/*
 * Turns the mod's config entries into a fixed list of player-facing features, then filters,
 * searches and ranks that list. Each row of All names one main setting by section and key, plus
 * related keys. Build looks these up in the entries it is given and wraps each feature whose main
 * setting exists in a FeatureState, marking it new when any of its entries carries an id from the
 * latest update. Select narrows the states with Matches and, for a non-blank query, ranks them
 * with QueryScore and WordScore. The only shared data are static read-only tables, so Build has to
 * run on current entries before Select has anything to work on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// The things the mod does, grouped the way a person thinks about them, each pointing at the settings
/// that switch it on or off. A person opening the Guide is looking for <b>what the mod can do</b>, and
/// those are choices like Extra ships or Wishbone finds, which in the settings file are spread across
/// many sections.
///
/// Nothing here is a second store of the truth. It is a declaration of which settings go together,
/// by section and key, and every value still lives in the config entry that the settings file already
/// holds. Change a value in Settings and the Guide shows it; if a feature names a setting that does not
/// exist, <see cref="Build"/> simply does not offer it.
/// </summary>
public static class FeatureCatalog
{
    /// <summary>
    /// These group labels are the exact strings stored as each row's group and looked up in Groups
    /// by GroupName. A group is independent of the settings section: Companions rows, for example,
    /// point into "0 - Features", "7 - Companions" and "1 - Quality of Life". Renaming a constant's
    /// text changes what GroupName finds, what a search over the line tokens matches, and which
    /// GroupsRu entry it pairs with. The pairing depends on its position in Groups, not on the text
    /// itself.
    /// </summary>
    public const string Companions = "Companions";
    /// <summary>
    /// Building rows do not all share one section. Excavation, glass and the chest pieces point at
    /// "0 - Features", while most others point at "3 - Building". Build looks every key up by its
    /// own row's section, so moving a row between groups never changes which entry it finds.
    /// </summary>
    public const string Building = "Building";
    /// <summary>
    /// The label reads "World and items", not just World. This visible string is what the English
    /// UI shows and what a search over the line tokens matches. Rows such as taming and tame-pantry
    /// use this group even though they sit under other banner comments in All.
    /// </summary>
    public const string World = "World and items";
    /// <summary>
    /// Every Sailing row in the table points at the "10 - Sailing" section, so in this group the
    /// section and the group line up one to one.
    /// </summary>
    public const string Sailing = "Sailing";
    /// <summary>
    /// The Player group is set per row, not by the banner comments in All. For example, holster is
    /// listed after the Language and interface banner yet passes Player as its group.
    /// </summary>
    public const string Player = "Player";
    /// <summary>
    /// The label covers both production and combat. Rows such as dual-wield, flashbangs,
    /// creature-traits and combat-balance use it even where they sit under the Player or World
    /// banner, or point at the "4 - Combat" section.
    /// </summary>
    public const string Production = "Production and combat";
    /// <summary>
    /// Crafting rows include equipment-slots, which is listed early in the table next to the world
    /// features. The banner comments only mark where a row is typed, never which group it lands in.
    /// </summary>
    public const string Crafting = "Crafting and inventory";
    /// <summary>
    /// Server rows include admin-panel and server-logs, which sit after the Language and interface
    /// banner and point at "1 - Quality of Life". What decides their group is the value passed
    /// here.
    /// </summary>
    public const string Server = "Server";
    /// <summary>
    /// Interface rows draw on several sections, including "1 - Quality of Life" and "4 - Combat"
    /// for weapon-readout. GroupsRu pairs this label with the last Russian entry because it is last
    /// in Groups.
    /// </summary>
    public const string Interface = "Language and interface";
    /// <summary>
    /// This is not a group. ScopeOf searches each setting's description for this phrase, ignoring
    /// case, and a match makes the setting FeatureScope.FollowsServer unless it is already synced,
    /// in which case Server wins. Changing the wording here without changing the matching
    /// descriptions would quietly move those settings to FeatureScope.Yours.
    /// </summary>
    public const string FollowsServerMark = "server that controls player options";

    /// <summary>
    /// The position in this list is the join key to GroupsRu: GroupName finds a label's index here
    /// and reads the Russian name at the same index. Reordering, inserting or removing a label
    /// means making the same change in GroupsRu, or every later group would show the wrong Russian
    /// name.
    /// </summary>
    public static readonly IReadOnlyList<string> Groups = new[]
    {
        Companions, Building, World, Sailing, Player, Production, Crafting, Server, Interface
    };

    /// <summary>
    /// The same groups in Russian, index for index with <see cref="Groups"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> GroupsRu = new[]
    {
        "Спутники", "Строительство", "Мир и предметы", "Мореходство", "Игрок",
        "Производство и бой", "Крафт и инвентарь", "Сервер", "Язык и интерфейс",
    };

    /// <summary>
    /// Returns the label to show for a group string, in Russian only when the UI language is
    /// Russian and the string is one of the known labels. For example, "Sailing" is index 3, so in
    /// Russian mode it comes back as "Мореходство" and in English mode as "Sailing". QueryScore
    /// also calls this, so what users can search for follows the current language.
    /// </summary>
    public static string GroupName(string group)
    {
        // IndexOf compares with ordinary string equality, which is case-sensitive, so "sailing" in
        // lower case is not found and gives -1. A fresh list is built on each call; the list is
        // nine items long.
        var index = Groups.ToList().IndexOf(group);
        // An unknown label gives index -1 and is returned unchanged in both languages rather than
        // throwing. The index >= 0 guard is what stops GroupsRu[-1] from being read.
        return Lang.IsRussian && index >= 0 ? GroupsRu[index] : group;
    }

    /// <summary>
    /// A short factory that keeps each table row readable: the two names and two lines come first,
    /// and params lets the related keys trail at the end. It passes them on in the order the
    /// Feature constructor takes them, with related moved up to fifth place. A row that lists no
    /// related keys, such as glass, gets an empty array from params, not null, so Build's loop over
    /// Related simply runs zero times.
    /// </summary>
    static Feature F(
        string id,
        string group,
        string section,
        string key,
        string nameEn,
        string nameRu,
        string lineEn,
        string lineRu,
        params string[] related) =>
        new(
            id,
            group,
            section,
            key,
            related,
            nameEn,
            nameRu,
            lineEn,
            lineRu);

    /// <summary>
    /// One feature per row: its id, group, section and key, its names and line in English and Russian,
    /// then the related settings it also covers.
    /// </summary>
    public static readonly IReadOnlyList<Feature> All = new List<Feature>
    {
        // ---------------------------------------------------------------- Companions
        F("companions", Companions, "0 - Features", "Companions", "Companions", "Спутники",
            "Craft a horn and call a warrior, gatherer, builder or gardener to help you. The gardener sows your fields; it does not harvest yet.",
            "Сделай рог и позови на помощь воина, собирателя, строителя или садовника. Садовник засевает поля, но урожай пока не собирает.",
            "Companions per player", "Companion body", "Companion gear", "Companion health multiplier",
            "Companion star level", "Scale companion to player skill", "Companion minimum strength",
            "Companion recall distance", "Gatherer reach", "Gatherer ignore list",
            "Gatherer leaves animal food alone", "Gatherer chest range", "Gatherer combat strength",
            "Builder work range", "Guard radius", "Guard leash", "Feeder range", "Feeder look",
            "Companion food duration multiplier", "Companions get unstuck", "Companion retreat health",
            "Companions fight smarter", "Companion combat log", "Gatherers stack onto matching chests",
            "Companions keep their gear", "Filter companion names", "The horn calls companions over",
            "The horn leaves companions that were told to stay", "Companions of each kind per player"),
        F("companion-levels", Companions, "7 - Companions", "Companion levels", "Companion levels", "Уровни спутников",
            "Companions earn their own XP, level up and get tougher as they go.",
            "Спутники набираются своего опыта, растут в уровнях и становятся крепче.",
            "Companion XP multiplier", "Companion max level", "Companion death XP loss"),
        F("companion-gear-by-level", Companions, "7 - Companions", "Companion gear by level", "Gear by level", "Снаряжение по уровню",
            "As a companion levels up it turns up in better gear.",
            "С уровнем спутник надевает снаряжение получше."),
        F("companions-keep-levels", Companions, "7 - Companions", "Companions keep their levels", "Companions keep their levels", "Уровень остаётся за тобой",
            "The next companion you call with the same horn starts where the last one left off.",
            "Следующий спутник, призванный тем же рогом, продолжит с того же места."),
        F("companion-map-icons", Companions, "1 - Quality of Life", "Companion map icons", "Companions on the map", "Спутники на карте",
            "Your companions show on the minimap and the big map with their names.",
            "Твои спутники видны на мини-карте и большой карте с именами."),
        F("companion-talk", Companions, "7 - Companions", "Companion talk", "Companion talk", "Разговоры спутников",
            "How much your companions say over their heads.",
            "Сколько спутники говорят, строкой над головой."),
        F("builders-kilns", Companions, "7 - Companions", "Builders load wood into kilns", "Builders feed kilns", "Строители топят угольные печи",
            "Builders carry plain wood from nearby chests into charcoal kilns.",
            "Строители носят простую древесину из ближних сундуков в угольные печи."),
        F("tames-portals", Companions, "1 - Quality of Life", "Tames follow through portals", "Tames follow you through portals", "Приручённые идут за тобой в портал",
            "Tamed animals and companions near you come along when you take a portal.",
            "Приручённые звери и спутники рядом проходят с тобой через портал."),

        // ---------------------------------------------------------------- World and items
        F("parties", World, "6 - World", "Parties", "Parties", "Отряды",
            "Team up for the evening: party invite, accept, leave, kick, list and duel. Party members always see each other on the map.",
            "Собраться на вечер: party invite, accept, leave, kick, list и duel. Участники отряда всегда видят друг друга на карте.",
            "Party size limit", "Party members share wards", "No friendly fire in parties", "Force map visibility"),
        F("guilds", World, "6 - World", "Guilds", "Guilds", "Гильдии",
            "Lasting groups with ranks, a shared goal and their own chat, kept between sessions. The leader promotes officers, officers invite and kick.",
            "Постоянные группы с рангами, общей целью и своим чатом, которые сохраняются между заходами. Глава назначает офицеров, офицеры зовут и исключают.",
            "Guild size limit", "Guild members share wards", "No friendly fire in guilds",
            "Group members share wards", "No friendly fire in groups"),
        F("equipment-slots", Crafting, "9 - Crafting and inventory", "Equipment and quick slots allowed", "Equipment and quick slots", "Слоты снаряжения и быстрые слоты",
            "Helmet, chest, legs, cape, utility and ammo slots beside your bag, plus quick slots with their own keys. Turn on Quick slots take any item and they hold a torch or a hammer, not just food.",
            "Слоты для шлема, нагрудника, поножей, плаща, аксессуара и боеприпасов рядом с сумкой, плюс быстрые слоты со своими клавишами. Включи Quick slots take any item, и они примут факел или молот, а не только еду.",
            "Equipment and quick slots", "Food slots", "Ammo slot", "Quick slots take any item", "Quick food 1 key", "Quick food 2 key", "Quick food 3 key", "Ammo switch key"),
        F("hud-layout", Interface, "1 - Quality of Life", "Move HUD pieces", "Lay out your HUD", "Раскладка интерфейса",
            "Drag any piece of the interface where you want it and resize it by the corner. The map, hotbar, compass, clock and counters all move.",
            "Перетащи любую часть интерфейса куда хочешь и измени размер за угол. Карта, панель предметов, компас, часы и счётчики двигаются.",
            "HUD layout key", "HUD layout snapping", "Longest HUD bar"),
        F("npc-factions", World, "6 - World", "NPC factions", "NPC factions", "Фракции NPC",
            "Dvergr and undead patrols meet away from players in optional server-run world conflicts.",
            "Патрули двергов и нежити встречаются вдали от игроков в дополнительных серверных столкновениях мира.",
            "NPC faction event minutes", "NPC faction event distance", "Faction fame", "NPC factions leave guarded supplies",
            "Hearthguard forgive minutes", "Great battle chance", "Hearthguard numbers multiplier",
            "Ashen Host numbers multiplier", "Ashen Host strength"),
        F("extra-bosses", World, "6 - World", "Extra bosses", "Extra bosses", "Дополнительные боссы",
            "Four more boss fights between the five the game ships, built from creatures Valheim already has. Offer a boss trophy back at that boss's own altar and something older answers, bigger and named, with a boss health bar and a stack of its tier's metal where it falls. The server raises them, so they work on a dedicated server.",
            "Ещё четыре боя с боссами между теми пятью, что есть в игре, собранных из существ, которые в Valheim уже есть. Принеси трофей босса обратно на его же алтарь, и откликнется кто-то древнее, крупнее и со своим именем, с полосой здоровья босса и стопкой металла своего уровня там, где падёт. Поднимает их сервер, так что на выделенном сервере это работает.",
            "Extra boss strength", "Extra boss powers", "Extra boss stays minutes"),
        F("per-player-boss-progress", World, "6 - World", "Per player boss progression", "Per player boss progression",
            "Продвижение по боссам для каждого игрока",
            "Every player carries the boss record of their own character instead of the world carrying one for everybody, so somebody who joins tonight is not handed everything the first player already unlocked. What roams the world for them, what the traders show them and what MidgardPlus opens off a boss all follow what they have beaten themselves. The world still remembers what has fallen, and turning it off puts the world back in charge at once.",
            "Каждый игрок несёт запись о боссах своего персонажа, а не одну общую на весь мир, поэтому тому, кто зашёл сегодня вечером, не вручают всё, что уже открыл первый игрок. Кто бродит по миру для него, что покажут торговцы и что MidgardPlus открывает за босса, следует за тем, кого он победил сам. Мир по-прежнему помнит, кто пал, а если выключить, запись мира снова становится главной сразу же.",
            "Boss progress share range"),

        F("boss-scaling", World, "6 - World", "Boss scaling", "Boss scaling", "Масштабирование боссов",
            "Bosses answer to the band standing against them and to how far the world has come. It does not simply multiply everything: taking a boss down gets harder with each extra player but by less each time, the boss hits only a little harder and never past a ceiling, and the weight of a crowd arrives as more of whatever that boss summons. A lone player meets a slightly lighter boss. It replaces the scaling the game already does for bosses rather than stacking on top of it.",
            "Боссы отвечают отряду, что встал против них, и тому, как далеко ушёл мир. Это не простое умножение всего подряд: снять босса с каждым лишним игроком труднее, но каждый следующий добавляет меньше предыдущего, бьёт босс лишь немного сильнее и никогда выше потолка, а вес толпы приходит тем, что босс зовёт больше подмоги. Одинокий игрок встречает босса чуть легче. Для боссов это заменяет тот счёт, что игра уже ведёт, а не накладывается поверх.",
            "Boss scaling most players", "Boss scaling health share", "Boss scaling damage share",
            "Boss scaling summon share", "Boss scaling alone relief", "Boss scaling grows with the world"),
        F("village", World, "6 - World", "Village", "Hearthguard village", "Деревня Стражей очага",
            "Saltvik generates in new land: villagers who keep to their homes and a trader whose stock, prices and coin the server decides. One village is always laid out near where you wake, marked on your map from the start, with a chest of starter tools the server keeps topped up. Villages only appear in land nobody has generated yet, so switch this on before you make the world.",
            "Сальтвик появляется на новой земле: жители держатся своих домов, а товар, цены и монеты торговки решает сервер. Одна деревня всегда размещается рядом с местом пробуждения, отмечена на карте с самого начала, и в ней есть сундук с начальным инструментом, который сервер пополняет. Деревни появляются только в ещё не сгенерированной земле, поэтому включай это до создания мира.",
            "Village near the start", "Village biome", "Village rarity", "Villagers per village",
            "Village trader restock minutes", "Village trader purse", "Village trader buys from players",
            "Village standing changes prices"),

        F("creature-traits", Production, "0 - Features", "Creature traits", "Creature traits", "Черты существ",
            "Some creatures carry a trait that changes the fight and say so when you look at them. Shielded takes less from every blow, Hardy has more in it, Enraged hits harder below half health, and Reflective gives part of what you deal straight back to you. A creature is given its trait once and keeps it. Tamed animals, your companions and the faction fighters never take one.",
            "Некоторые существа несут черту, которая меняет бой, и сообщают об этом, когда ты на них смотришь. Защищённый получает меньше от каждого удара, Выносливый крепче, Разъярённый бьёт сильнее ниже половины здоровья, а Отражающий возвращает часть того, что ты наносишь. Черта даётся один раз и остаётся. Прирученные животные, спутники и бойцы фракций её не получают.",
            "Creature trait chance", "Creature trait strength", "Shielded trait weight", "Hardy trait weight",
            "Enraged trait weight", "Reflective trait weight", "Creature traits pay better"),
        F("sieges", Production, "0 - Features", "Upgraded sieges", "Upgraded sieges", "Улучшенные осады",
            "Decide how hard the raids on your base hit: how many attackers come, how fast the waves arrive and how long it lasts, each against what Valheim would send by itself. Sieges grow with your world adds a tenth again to the numbers and the length for every boss this world has beaten. Turn it off and every raid is exactly what the game makes it.",
            "Реши, насколько тяжело бьют набеги на твою базу: сколько приходит нападающих, как быстро идут волны и сколько всё длится, каждое относительно того, что прислала бы сама Valheim. Рост осад вместе с миром добавляет ещё десятую к числу и длительности за каждого побеждённого в этом мире босса. Выключи, и каждый набег снова ровно такой, каким его делает игра.",
            "Siege strength", "Siege waves", "Siege length", "Sieges grow with your world"),
        F("upgrade-tree", World, "6 - World", "Upgrade tree", "Upgrade tree", "Древо улучшений",
            "Five branches with Norse names, five nodes each, unlocked with points your character earns from its skills and from the bosses this world has beaten. Open it with Upgrade tree key or from the radial menu. The server works out every point and every node and keeps them beside the world, so nobody can hand themselves anything. Off means no points, no panel and no bonuses, and what players already unlocked is kept for when it is back on.",
            "Пять ветвей с северными именами, по пять узлов в каждой, открываются очками, которые персонаж получает за навыки и за побеждённых в этом мире боссов. Открывается клавишей древа улучшений или из радиального меню. Сервер сам считает каждое очко и каждый узел и хранит их рядом с миром, так что никто не выдаст себе ничего сам. Выключено означает ни очков, ни панели, ни бонусов, а уже открытые узлы сохраняются до тех пор, пока его снова не включат.",
            "Upgrade tree skill total per level", "Upgrade tree points per level", "Upgrade tree points per milestone",
            "Upgrade tree max points", "Upgrade tree respec cost", "Upgrade tree respec cooldown minutes",
            "Upgrade tree strength", "Upgrade tree key"),

        // ---------------------------------------------------------------- Building
        F("flowing-water", Building, "3 - Building", "Flowing water", "Flowing water", "Текущая вода",
            "Build a Water source and it fills a hole, then pours over into the next low place.",
            "Построй источник воды, и он заполнит яму, а потом перельётся в следующую низину.",
            "Water flow seconds", "Water cells per source", "Water spread distance", "Water cells in the world",
            "Water sources per player"),
        F("waterfalls", Building, "3 - Building", "Waterfalls", "Waterfalls", "Водопады",
            "Build a Waterfall at a cliff edge and a sheet of water pours down to the ground below.",
            "Поставь водопад на край обрыва, и полотно воды польётся вниз до самой земли.",
            "Waterfall max drop"),
        F("excavation", Building, "0 - Features", "Excavation", "Excavation", "Земляные работы",
            "Dig big, exact pits, trenches and mounds with a pickaxe in one go.",
            "Копай большие ровные ямы, траншеи и насыпи киркой за один раз.",
            "Excavation max size", "Excavation max depth", "Excavation key",
            "Excavation rotate left key", "Excavation rotate right key"),
        F("glass", Building, "0 - Features", "Glass and round pieces", "Glass and round pieces", "Стекло и круглые детали",
            "Glass panes, walls and a round window, plus curved walls and round floors in the hammer.",
            "Стёкла, стеклянные стены и полукруглое окно, а ещё изогнутые стены и круглые полы у Молота."),
        F("dvergr-marble", Building, "0 - Features", "Dvergr and marble pieces", "Dvergr and marble pieces", "Детали двергов и мрамора",
            "The Mistlands Dvergr and black marble pieces the game keeps out of the hammer.",
            "Детали двергов и чёрного мрамора из Туманных земель, которых нет у Молота в игре."),
        F("reinforced-chest", Building, "0 - Features", "Reinforced chest", "Reinforced chest", "Укреплённый сундук",
            "An 8 by 4 chest in the hammer menu.",
            "Сундук 8 на 4 в меню Молота.",
            "Reinforced chest size"),
        F("item-drawers", Building, "0 - Features", "Item drawers", "Item drawers", "Ящики для предметов",
            "A drawer in the hammer that holds lots of one item and shows its icon and count.",
            "Ящик у Молота, который хранит много одного предмета и показывает его значок и количество.",
            "Item drawer capacity"),
        F("world-grid", Building, "3 - Building", "World grid", "World grid", "Сетка мира",
            "What you place snaps to a grid, shown with faint gold lines.",
            "Всё, что ставишь, встаёт по сетке с тонкими золотыми линиями.",
            "World grid size", "Crop grid size", "World grid key", "World grid size key",
            "World grid lines on the ground"),
        F("zone-borders", Building, "3 - Building", "Zone borders", "Zone borders", "Границы зон",
            "Blue lines on the ground show the edges of the squares the world loads in.",
            "Синие линии на земле показывают края квадратов, которыми грузится мир.",
            "Zone borders key"),
        F("extra-snap", Building, "3 - Building", "Extra snap points", "Extra snap points", "Дополнительные точки привязки",
            "Snap points halfway along poles and beams and in the middle of floors and walls.",
            "Точки привязки посередине столбов и балок и в центре полов и стен."),
        F("sign-snap", Building, "3 - Building", "Sign snap points", "Sign snap points", "Точки привязки настенных вещей",
            "Wall-mounted pieces snap flat to walls by their corners and middles.",
            "Настенные вещи встают вплотную к стене и цепляются углами и серединами."),
        F("target-snap", Building, "3 - Building", "Target snap point selection", "Pick the snap point", "Выбор точки привязки",
            "Choose which snap point of the piece you aim at your new piece goes on.",
            "Выбирай, к какой точке привязки детали прицепится новая.",
            "Cycle target snap point key"),
        F("build-camera", Building, "3 - Building", "Build camera", "Build camera", "Камера стройки",
            "Fly a free camera around your build, and place pieces from it.",
            "Облетай постройку свободной камерой и ставь детали прямо с неё.",
            "Build camera placement", "Build camera reach", "Build camera distance",
            "Build camera speed", "Build camera key"),
        F("builder-plans", Building, "3 - Building", "Builder plans", "Builder plans", "Планы для строителя",
            "Place free blue ghost pieces and a builder companion builds them for you.",
            "Ставь бесплатные синие призраки деталей, а строитель-спутник построит их за тебя.",
            "Plan mode key"),
        F("build-area", Building, "3 - Building", "Build area width", "Build areas", "Зоны стройки",
            "Place a row of pieces, or level and plant a whole patch, in one click.",
            "Ставь ряд деталей, выравнивай или сажай целый участок за один клик.",
            "Build area length", "Terrain area width", "Terrain area length", "Planting row width", "Planting row length",
            "Area wider", "Area narrower", "Area longer", "Area shorter", "Show area size while building"),
        F("hoe-squares", Building, "3 - Building", "Hoe and cultivator work in squares", "Hoe works in squares", "Мотыга работает квадратом",
            "Level, raise, pave and till in squares instead of circles.",
            "Выравнивай, поднимай, мости и вспахивай квадратом, а не кругом.",
            "Hoe radius multiplier", "Ground tools higher key", "Ground tools lower key", "Ground tools height step"),
        F("terrain-height", Building, "3 - Building", "Terrain height limit", "Terrain height limit", "Предел высоты земли",
            "Dig deeper and pile higher than the game's 8 metres, for a harbour basin or a sea wall.",
            "Копай глубже и насыпай выше восьми метров игры, для гавани или морской стены."),
        F("reset-ground", Building, "3 - Building", "Reset ground on the hoe", "Reset ground", "Сброс земли",
            "The hoe puts the ground back the way the world made it.",
            "Мотыга возвращает землю к тому виду, какой её создал мир."),
        F("free-building", Building, "3 - Building", "Free building", "Free building", "Бесплатная стройка",
            "Place building pieces without spending materials.",
            "Ставь детали постройки, не тратя материалы."),
        F("no-stability", Building, "3 - Building", "Ignore structural stability", "No support needed", "Без опоры",
            "Pieces stay up in the air without anything under them.",
            "Детали держатся в воздухе без опоры снизу.",
            "Structural support multiplier"),
        F("remove-without-station", Building, "3 - Building", "Remove pieces without their station", "Remove without the station", "Разбор без станции",
            "Take pieces down with the hammer even when their workbench isn't near.",
            "Разбирай детали Молотом, даже если их верстака нет рядом."),
        F("stations-open", Building, "3 - Building", "Stations without roof or fire", "Stations in the open", "Станции под открытым небом",
            "Workbenches and forges work without a roof or a fire.",
            "Верстаки и кузницы работают без крыши и огня рядом."),
        F("rain-decay", Building, "3 - Building", "Buildings decay in the rain", "Rain wears down buildings", "Дождь портит постройки",
            "The game's own wear on buildings under the open sky. Off stops it.",
            "Обычный износ построек под открытым небом в дождь. Выключи, и его не будет."),
        F("hammer-apart", Building, "3 - Building", "Hammer takes apart ships and carts", "Take apart ships and carts", "Разбор кораблей и телег",
            "Middle click a ship or cart with the hammer to get its materials back.",
            "Средний клик Молотом по кораблю или телеге возвращает их материалы."),

        // ---------------------------------------------------------------- World and items
        F("tiered-portals", World, "0 - Features", "Tiered portals", "Tiered portals", "Порталы по уровням",
            "Bronze, Iron and Silver portals that let ore and metal through step by step.",
            "Бронзовый, железный и серебряный порталы, которые шаг за шагом пропускают руду и металл.",
            "Tiered portal glow", "Silver portal follows its tier"),
        F("portal-glow", World, "1 - Quality of Life", "Glow on game portals", "Glow on game portals", "Свечение обычных порталов",
            "The game's own portals glow and sparkle like the tiered ones.",
            "Обычные порталы игры светятся и искрятся, как порталы по уровням."),
        F("portal-picker", World, "1 - Quality of Life", "Portal destination picker", "Portal picker", "Выбор портала",
            "Shift+E on a portal lists every portal in the world to travel to.",
            "Shift+E на портале показывает все порталы мира, куда можно отправиться.",
            "Portal picker on E"),
        F("portals-carry", World, "1 - Quality of Life", "Portals carry everything", "Portals carry everything", "Порталы пропускают всё",
            "Ore, metal and everything else goes through any portal.",
            "Руда, металл и всё остальное проходят через любой портал."),
        F("world-finds", World, "0 - Features", "World finds", "World finds", "Находки в мире",
            "Forgotten caches with maps, abandoned camps and old coin hoards to find.",
            "Забытые тайники с картами, брошенные лагеря и старые клады монет."),
        F("saga-stones", World, "0 - Features", "Saga stones", "Saga stones", "Камни саг",
            "Saga stones in every biome and the Red One's Rest, a rare shrine with a good chest.",
            "Камни саг в каждом биоме и Приют Рыжего, редкое святилище с хорошим сундуком."),
        F("carried-maps", World, "0 - Features", "Carried maps", "Carried maps", "Карты с собой",
            "Take a map from a cartography table, mark it out in the field and draw roads on it.",
            "Возьми карту с картографического стола, ставь на неё метки в пути и черти дороги.",
            "Paint roads on carried maps", "Paint road key"),
        F("map-at-the-table", World, "6 - World", "Map only at cartography tables", "Map at the table", "Карта у стола",
            "The big map only opens while you stand at a cartography table.",
            "Большая карта открывается только у картографического стола."),
        F("ships-map", World, "1 - Quality of Life", "Ships and portals on the map", "Ships and portals on the map", "Корабли и порталы на карте",
            "The big map shows every ship in the world and every portal with its name.",
            "Большая карта показывает все корабли мира и все порталы с названиями."),
        F("everything-floats", World, "6 - World", "Everything floats", "Everything floats", "Всё плавает",
            "Ore, bars, nails and trophies float on water instead of sinking.",
            "Руда, слитки, гвозди и трофеи плавают, а не тонут."),
        F("cart-hitch", World, "1 - Quality of Life", "Hitch carts with a key", "Cart hitch key", "Клавиша для телеги",
            "Press a key near a cart and it swings round behind you and hitches on.",
            "Нажми клавишу у телеги, и она развернётся за тобой и прицепится.",
            "Cart hitch range", "Cart hitch key"),
        F("map-tables", World, "1 - Quality of Life", "Copy markers from map tables", "Markers from map tables", "Метки с картографического стола",
            "Reading a map table brings in the markers other players left on it.",
            "Картографический стол передаёт метки, которые оставили другие игроки.",
            "Take markers other players left on map tables"),
        F("recipe-discovery", World, "6 - World", "Recipe discovery", "Hard recipe discovery", "Сложное открытие рецептов",
            "Recipes unlock only while you carry enough of every material for one craft.",
            "Рецепт открывается, только пока у тебя с собой хватает всех материалов на один крафт."),
        F("mistlands-mist", World, "1 - Quality of Life", "Mistlands mist", "Mistlands mist", "Туман Туманных земель",
            "Thin out or clear the Mistlands mist so you can see the land.",
            "Сделай туман в Туманных землях реже или убери совсем, чтобы видеть местность."),
        F("hunting", World, "6 - World", "Hunting skill", "Hunting skill", "Навык Охота",
            "A Hunting skill that rises when you shoot and kill wild animals, with an optional glow on the animals around you.",
            "Навык Охота растёт, когда стреляешь по диким зверям и убиваешь их, а по желанию звери вокруг слабо светятся.",
            "Hunting glow allowed", "Hunting glow range", "Hunting glow", "Hunting glow strength"),
        F("loot-rarity", World, "6 - World", "Loot rarity", "Loot rarity", "Редкость добычи",
            "Dropped and found gear can come out Magic, Rare, Epic or Legendary, each step with one more mark on its numbers.",
            "Выпавшее и найденное снаряжение может выйти Магическим, Редким, Эпическим или Легендарным, и каждая ступень несёт на одну метку больше.",
            "Loot rarity chance", "Loot rarity strength", "Loot rarity adds gear to found chests", "Loot rarity glow"),
        F("enchanting", World, "6 - World", "Enchanting", "Enchanting", "Зачарование",
            "An enchanting table that spends runestones to reroll the marks on a piece or raise it a step. Needs Loot rarity on.",
            "Стол зачарования тратит рунные камни, чтобы перебросить метки вещи или поднять её на ступень. Нужна включённая Loot rarity.",
            "Enchant reroll cost", "Enchant raise cost", "Runestone drop chance", "Enchant reroll key", "Enchant raise key"),
        F("new-places", World, "6 - World", "Bring new places to an old world", "New places in an old world", "Новые места в старом мире",
            "Places MidgardPlus adds in an update are put into land nobody has walked yet, so you do not need a new world.",
            "Места, которые MidgardPlus добавляет обновлением, ставятся в землю, где ещё никто не ходил, так что новый мир не нужен."),

        // ---------------------------------------------------------------- Sailing
        F("tailwind", Sailing, "10 - Sailing", "Tailwind when sailing", "Tailwind", "Попутный ветер",
            "The wind always comes from behind your ship, or at least never head on.",
            "Ветер всегда дует кораблю в корму или хотя бы никогда не встречный."),
        F("ship-speed", Sailing, "10 - Sailing", "Ship speed multiplier", "Faster ships", "Быстрые корабли",
            "Ships go faster and turn tighter, each kind on its own.",
            "Корабли ходят быстрее и круче поворачивают, для каждого свои значения.",
            "Raft speed multiplier", "Raft turning multiplier", "Karve speed multiplier", "Karve turning multiplier",
            "Longship speed multiplier", "Longship turning multiplier", "Drakkar speed multiplier",
            "Drakkar turning multiplier", "Skiff speed multiplier", "Skiff turning multiplier"),
        F("serpent-alert", Sailing, "10 - Sailing", "Sea serpent alert allowed", "Sea serpent alert", "Предупреждение о змее",
            "A ping like the Wishbone when a hostile sea serpent comes near your ship.",
            "Сигнал, как у вилочковой кости, когда к кораблю подплывает враждебный змей.",
            "Sea serpent alert range", "Sea serpent alert"),
        F("extra-ships", Sailing, "10 - Sailing", "Extra ships and carts", "Skiff and Wain", "Ялик и фура",
            "A small Skiff you can build before bronze and a bigger Wain cart, both in the hammer. The Skiff has its own speed and turning settings.",
            "Маленький ялик, который можно построить до бронзы, и большая фура, оба в молоте. У ялика свои настройки скорости и поворота.",
            "Skiff speed multiplier", "Skiff turning multiplier"),
        F("sea-and-waves", Sailing, "10 - Sailing", "Sea level offset", "Sea level and waves", "Уровень моря и волны",
            "Raise or lower the sea and calm the waves near the shore, so a harbour stops flooding.",
            "Подними или опусти море и успокой волны у берега, чтобы гавань перестало заливать.",
            "Shore wave taper", "Wave rise limit", "Wave fall limit"),
        F("build-on-ships", Sailing, "10 - Sailing", "Build on ships", "Build on ships", "Стройка на кораблях",
            "Does nothing in this version. The setting is kept so your config does not change when it comes back.",
            "В этой версии ничего не делает. Настройка оставлена, чтобы конфиг не менялся, когда она вернётся.",
            "Ship build limit"),

        // ---------------------------------------------------------------- Player
        F("diving", Player, "2 - Player", "Underwater diving", "Underwater diving", "Ныряние",
            "Swim down under the water and hold your breath.",
            "Плыви под воду и задерживай дыхание.",
            "Diving breath seconds", "Dive key", "See underwater while flying"),
        F("items-in-water", Player, "2 - Player", "Use items in water", "Eat and drink in water", "Еда и питьё в воде",
            "Eat food and drink meads and potions while you swim.",
            "Ешь, пей медовуху и зелья, пока плывёшь."),
        F("weapons-in-water", Player, "2 - Player", "Weapons in water", "Weapons in water", "Оружие в воде",
            "Keep weapons, shields and torches in your hands while you swim.",
            "Оружие, щиты и факелы остаются в руках, пока плывёшь."),
        F("new-skills", Player, "0 - Features", "New skills", "New skills", "Новые навыки",
            "Mining, Foraging, Sailing, Packhorse and Breath holding level up like any skill.",
            "Добыча, собирательство, мореходство, вьючность и задержка дыхания растут, как любой навык.",
            "New skill strength"),
        F("farming-skill", Player, "0 - Features", "Farming skill bonuses", "Farming skill bonuses", "Бонусы Земледелия",
            "The game's own Farming skill gives extra crops, cheaper planting and wider rows.",
            "Родной навык Земледелия даёт лишний урожай, дешёвую посадку и больше рядов.",
            "New skill strength"),
        F("every-skill", Player, "2 - Player", "Show every skill from the start", "Every skill from the start", "Все навыки сразу",
            "Every skill is in your skills list from the moment you arrive.",
            "Все навыки видны в списке с самого начала."),
        F("dodge", Player, "1 - Quality of Life", "Double tap to dodge", "Double tap to dodge", "Уворот двойным нажатием",
            "Double tap a direction key to dodge that way.",
            "Дважды нажми клавишу направления, чтобы увернуться туда.",
            "Dodge key"),
        F("smooth-regen", Player, "2 - Player", "Smooth health regen", "Smooth health regen", "Плавное восстановление здоровья",
            "Health from food trickles back all the time instead of in chunks.",
            "Здоровье от еды восстанавливается понемногу, а не рывками."),
        F("wake-restored", Player, "2 - Player", "Wake up fully restored", "Wake up fully restored", "Просыпаться полным сил",
            "Sleep through the night and wake with full health, stamina and eitr.",
            "Поспи ночь и проснись с полным здоровьем, выносливостью и эйтром."),
        F("first-person", Player, "1 - Quality of Life", "First person view", "First person view", "Вид от первого лица",
            "Scroll the camera all the way in to your own eyes.",
            "Прокрути камеру до самых своих глаз."),
        F("dual-wield", Production, "0 - Features", "Dual wielding", "Dual wielding", "Два оружия",
            "Hold a weapon or a pickaxe in each hand.",
            "Держи оружие или кирку в каждой руке.",
            "Off-hand key", "Dual wield two-handed weapons", "Dual wield pickaxes",
            "Dual wield damage multiplier", "Dual wield stamina multiplier"),
        F("flashbangs", Production, "0 - Features", "Flashbangs", "Flashbangs", "Светошумовые гранаты",
            "Throw a Flashbang: nobody is hurt, but those watching get a white screen and ringing ears.",
            "Брось гранату: никто не ранен, но кто смотрит, получит белый экран и звон в ушах.",
            "Flashbang strength", "Flashbang daze seconds", "Flashbang dazes bosses"),
        F("blast-furnace", Production, "5 - Production", "The blast furnace takes every ore", "Blast furnace takes every ore", "Доменная печь берёт любую руду",
            "The blast furnace smelts copper, tin and the rest too, for the same output as the smelter.",
            "Доменная печь плавит и медь, и олово, и остальное, с тем же выходом, что у плавильни."),
        F("plant-anything", Production, "0 - Features", "Plant anything", "Plant anything", "Сажай что угодно",
            "Plant berry bushes, mushrooms, thistle and dandelion with the cultivator.",
            "Сажай Культиватором ягодные кусты, грибы, чертополох и одуванчики."),
        F("crops-anywhere", Production, "5 - Production", "Crops grow in any biome", "Crops grow anywhere", "Урожай растёт везде",
            "Every crop can be planted and grown in any biome.",
            "Любой урожай можно посадить и вырастить в любом биоме.",
            "Extra crop biomes"),
        F("crops-room", Production, "5 - Production", "Crops need room to be planted", "Crops need room", "Растениям нужно место",
            "A crop, sapling or bush only goes down where it has room to grow.",
            "Растение, саженец или куст можно посадить только там, где хватит места расти."),
        F("tree-replant", Production, "5 - Production", "Felled trees replant themselves", "Trees grow back", "Деревья вырастают снова",
            "A felled tree leaves a sapling of its own kind where it stood.",
            "Срубленное дерево оставляет на своём месте саженец того же вида.",
            "Tree replant chance", "Tree replanting starts", "Tree replant delay"),
        F("grow-timers", Production, "1 - Quality of Life", "Show grow timers", "Grow timers", "Таймеры роста",
            "Look at a crop or a picked bush to see how long it has left.",
            "Посмотри на растение или собранный куст и узнай, сколько ещё ждать."),
        F("fermenter-timer", Production, "1 - Quality of Life", "Fermenter timer", "Fermenter timer", "Таймер бродильни",
            "Look at a fermenter to see how long until the mead is ready.",
            "Посмотри на бродильню и узнай, сколько осталось до готовности мёда.",
            "Fermenter timer style"),
        F("smelters-chests", Production, "5 - Production", "Smelters fill nearby chests", "Smelters fill chests", "Плавильни складывают в сундуки",
            "Smelters, kilns and windmills put what they make into a chest nearby.",
            "Плавильни, печи и мельницы складывают сделанное в сундук рядом.",
            "Smelter chest range"),
        F("infinite-fuel", Production, "5 - Production", "Infinite fireplace fuel", "Fires never go out", "Вечный огонь",
            "Fires, torches and braziers never burn out and never need fuel.",
            "Костры, факелы и жаровни никогда не гаснут и не требуют топлива."),
        F("obliterator-passives", Production, "5 - Production", "Obliterator passives", "Obliterator passives", "Силы из уничтожителя",
            "The obliterator gives you the power of special gear so you don't carry it around.",
            "Уничтожитель даёт силу особых вещей, чтобы не таскать их с собой.",
            "Obliterator passive items", "Obliterator shrine range", "Obliterator yield multiplier"),
        F("placed-pickables", Production, "5 - Production", "Placed pickables cannot be farmed", "Built piles can't be farmed", "Построенные кучи не собрать",
            "Stone and flint piles a player builds can't be picked for free materials.",
            "Кучи камней и кремня, поставленные игроком, нельзя собирать ради материалов."),

        // ---------------------------------------------------------------- Crafting and inventory
        F("extra-recipes", Crafting, "0 - Features", "Extra recipes", "Extra recipes", "Новые рецепты",
            "Crafting recipes for Chain, Iron nails and Tar.",
            "Рецепты крафта для цепи, железных гвоздей и смолы."),
        F("shared-chests", Crafting, "0 - Features", "Shared chests", "Shared chests", "Общие сундуки",
            "Several players can have the same chest open at once.",
            "Несколько игроков могут открыть один сундук одновременно."),
        F("loot-chests", Crafting, "0 - Features", "Loot chests per player", "Loot chests per player", "Добыча в сундуках для каждого",
            "Chests the world made hold their own loot for each player, like Lootr.",
            "Сундуки, созданные миром, хранят свою добычу для каждого игрока, как в Lootr."),
        F("favourites", Crafting, "9 - Crafting and inventory", "Favourite items", "Favourite items", "Избранные вещи",
            "Mark things in your bag so quick stack, trash and recycle leave them with you.",
            "Отмечай вещи в сумке, и быстрая раскладка, выброс и переработка их не тронут.",
            "Favourite item key"),
        F("transmog", Crafting, "9 - Crafting and inventory", "Transmog", "Transmog", "Трансмог",
            "Wear the look of another helmet, chest, legs or cape you own, with stats from what you really wear.",
            "Носи вид другого шлема, нагрудника, поножей или плаща из сумки, а характеристики берутся от надетого.",
            "Transmog key", "Transmog only for allies"),
        F("trash", Crafting, "9 - Crafting and inventory", "Trash items", "Trash items", "Выброс вещей",
            "Get rid of junk right from your bag instead of dropping it on the ground.",
            "Избавляйся от хлама прямо из сумки, а не бросай его на землю.",
            "Trash item key"),
        F("recycling", Crafting, "9 - Crafting and inventory", "Recycling", "Recycling", "Переработка",
            "Break crafted things back down into materials at the station that made them.",
            "Разбирай сделанные вещи обратно на материалы у станции, где их сделали.",
            "Recycle item key", "Recycle return"),
        F("repair-all", Crafting, "9 - Crafting and inventory", "Repair everything at once", "Repair everything at once", "Починка всего сразу",
            "One press of Repair fixes everything it can.",
            "Одно нажатие на починку чинит всё, что можно.",
            "Area repair radius", "Repair when you open a workbench"),
        F("craft-chests", Crafting, "8 - Containers", "Craft from nearby chests", "Craft from nearby chests", "Крафт из ближних сундуков",
            "Build, craft and repair with what's in chests around you.",
            "Строй, крафти и чини из того, что лежит в сундуках рядом.",
            "Chest search range"),
        F("chests-collect", Crafting, "8 - Containers", "Chests collect items on the ground", "Chests tidy up the ground", "Сундуки прибирают вокруг",
            "Items lying near a chest go into it on their own after a few seconds.",
            "Вещи на земле рядом с сундуком сами попадают в него через пару секунд.",
            "Chest collect delay", "Chest collect range", "Chests collect only what they hold"),
        F("chest-snap", Crafting, "8 - Containers", "Chest snap points", "Chest snap points", "Сундуки цепляются",
            "Chests snap to walls, floors and each other, so rows of them line up.",
            "Сундуки цепляются к стенам, полам и друг к другу, и ряды выходят ровными."),
        F("container-sizes", Crafting, "8 - Containers", "Wood chest size", "Container sizes", "Размеры хранилищ",
            "Bigger chests, barrels, carts and ships.",
            "Сундуки, бочки, телеги и корабли вмещают больше.",
            "Personal chest size", "Black metal chest size", "Barrel size", "Cart size", "Karve size",
            "Longship size", "Drakkar size"),
        F("bigger-bag", Crafting, "9 - Crafting and inventory", "Extra inventory rows", "Bigger bag", "Сумка побольше",
            "Up to 4 more rows in your bag.",
            "До 4 дополнительных рядов в сумке."),

        // ---------------------------------------------------------------- Server
        F("leaderboard", Server, "6 - World", "Server leaderboard", "Server leaderboard", "Таблица лидеров",
            "The server keeps score: kills, boss kills, deaths and time online.",
            "Сервер ведёт счёт: убийства, боссы, смерти и время в игре.",
            "Leaderboard key"),
        F("server-controls-options", Server, "0 - Features", "Server controls player options", "Server controls player options", "Сервер задаёт опции игроков",
            "Players on this server use its values for hints, timers, glow and other own options.",
            "Игроки на этом сервере получают его значения подсказок, таймеров, свечения и других своих опций."),
        F("lock-settings", Server, "0 - Features", "Lock settings between updates", "Lock settings between updates", "Закрепить настройки между обновлениями",
            "Keeps this server's settings the way you set them from one update to the next.",
            "Настройки сервера остаются такими, как ты их задал, от обновления к обновлению."),
        F("start-off", Server, "0 - Features", "Settings added by updates start off", "New settings start off", "Новые настройки выключены",
            "Server settings an update adds start at vanilla in an existing cfg.",
            "Серверные настройки из обновления начинаются как в ванилле."),
        F("step-aside", Server, "0 - Features", "Step aside for other mods", "Step aside for other mods", "Уступать другим модам",
            "MidgardPlus sits a feature out when another mod you have does the same thing.",
            "MidgardPlus отключает свою возможность, если твой другой мод делает то же самое.",
            "Never step aside for"),
        F("server-list", Server, "6 - World", "List this server in the launcher", "List in the launcher", "Сервер в списке лаунчера",
            "A dedicated server shows up in the launcher's list of servers.",
            "Выделенный сервер появляется в списке серверов лаунчера.",
            "Server list name", "Server list address", "Server list description"),
        F("discord", Server, "9 - Discord", "Discord webhook URL", "Discord posts", "Посты в Discord",
            "The server posts joins, boss kills and milestones to your Discord.",
            "Сервер пишет в твой Discord о входах, убитых боссах и достижениях.",
            "Post joins and leaves", "Post boss kills", "Post deaths", "Post milestones",
            "Post who is online every N minutes", "Discord server name"),

        // ---------------------------------------------------------------- Language and interface
        F("radial-menu", Interface, "1 - Quality of Life", "Radial menu page", "Radial menu page", "Страница радиального меню",
            "A MidgardPlus page in the radial menu for plan mode, the build camera, the grid and more.",
            "Страница MidgardPlus в радиальном меню: режим плана, камера стройки, сетка и другое.",
            "Radial menu extras", "Radial menu allowed methods", "Radial menu allowed settings", "Custom key actions"),
        F("feature-hints", Interface, "1 - Quality of Life", "Show feature hints", "Feature hints", "Подсказки",
            "A one line tip the first time you use something MidgardPlus changes.",
            "Короткая подсказка, когда впервые пользуешься тем, что меняет MidgardPlus."),
        F("guide-hint", Interface, "1 - Quality of Life", "Show the guide hint on join", "Guide hint on join", "Подсказка про справочник",
            "A line when you join saying how many features are on and how to open the Guide.",
            "Строка при входе: сколько возможностей включено и как открыть справочник."),
        F("death-counter", Interface, "1 - Quality of Life", "Death counter", "Death counter", "Счётчик смертей",
            "Shows how many times this character has died, in the top left corner.",
            "Показывает в левом верхнем углу, сколько раз умер этот персонаж."),
        F("skip-intro", Interface, "1 - Quality of Life", "Skip intro", "Skip intro", "Пропуск заставки",
            "The game starts straight at the main menu, with no logos or cinematic.",
            "Игра сразу открывает главное меню, без логотипов и ролика."),
        F("keep-achievements", Interface, "1 - Quality of Life", "Keep achievements", "Keep achievements", "Сохранять достижения",
            "Steam achievements keep unlocking after dev commands would have turned them off.",
            "Достижения Steam открываются и после команд разработчика, которые бы их отключили."),
        F("detailed-log", Interface, "1 - Quality of Life", "Detailed log", "Detailed log", "Подробный журнал",
            "Every diagnostic line goes to the log, not only the first of each kind.",
            "В журнал идёт каждая диагностическая строка, а не только первая каждого вида."),
        F("update-news", Interface, "1 - Quality of Life", "Say what an update brought", "Say what an update brought", "Что принесло обновление",
            "Once per version, the first time you spawn, you are told which new settings arrived.",
            "Один раз за версию, при первом появлении, тебе называют, какие новые настройки пришли."),
        F("mod-source", Interface, "1 - Quality of Life", "Say which mod added a thing", "Which mod added it", "Какой мод это добавил",
            "An item's tooltip names the mod that put it in the game.",
            "Подсказка предмета называет мод, который добавил его в игру."),
        F("supporter-names", Interface, "0 - Features", "Supporter names", "Supporter names", "Имена поддержавших",
            "Names of people who bought Tove Ashmark a mead, carved in the world.",
            "Имена тех, кто угостил Tove Ashmark медовухой, вырезаны в мире."),
        F("mead-line", Interface, "1 - Quality of Life", "Show the mead line", "Mead line", "Строка про медовуху",
            "One line per version saying who made this and where to buy them a mead.",
            "Одна строка на версию о том, кто это сделал и где угостить его медовухой."),
        F("bug-smashers", Interface, "1 - Quality of Life", "Show bug smashers", "Bug smashers stone", "Камень охотников за багами",
            "A stone at spawn with the people on Discord who found bugs.",
            "Камень у точки появления с именами тех, кто находил баги в Discord."),
        F("admin-panel", Server, "1 - Quality of Life", "Admin panel key", "Admin panel", "Панель админа",
            "An in game admin panel for admins only: the game's admin commands as buttons, a spawner for every item and creature, and every MidgardPlus setting.",
            "Внутриигровая панель для админов: команды администратора кнопками, спавнер любого предмета и существа и все настройки MidgardPlus.",
            "Admin panel Steam IDs", "Admin panel remote mods", "Admin change log"),
        F("server-logs", Server, "1 - Quality of Life", "Server logs to keep", "Keep server logs", "Хранить логи сервера",
            "A dedicated server keeps a copy of each run's log, named by the time it started, so an old crash is still there to read.",
            "Выделенный сервер хранит копию лога каждого запуска с именем по времени старта, чтобы старый сбой можно было прочитать."),
        F("panel-scale", Interface, "1 - Quality of Life", "Panel scale", "Panel scale", "Размер панелей",
            "How big the MidgardPlus windows are. Auto grows them on a 4K screen.",
            "Насколько велики окна MidgardPlus. Auto увеличивает их на экране 4K."),
        F("holster", Player, "1 - Quality of Life", "Holstered weapon positions", "Holstered weapon positions", "Положение оружия за спиной",
            "Move the weapons, shield, bow and tools the game hangs on your back when you put them away. Only you see your own.",
            "Подвинь оружие, щит, лук и инструменты, которые игра вешает тебе за спину. Твою настройку видишь только ты.",
            "Holster offset one-handed", "Holster offset two-handed", "Holster offset bow",
            "Holster offset shield", "Holster offset tool", "Holster offset atgeir"),
        F("hover-stats", Interface, "1 - Quality of Life", "Hover stats", "Hover stats", "Сведения при наведении",
            "Looking at things adds a short line of numbers under their name: items, pickables, chests, stations, creatures and build pieces.",
            "При взгляде на предмет под его названием появляется строка с числами: вещи, сборы, сундуки, станки, существа и постройки.",
            "Hover stats items", "Hover stats pickables", "Hover stats containers", "Hover stats top items",
            "Hover stats stations", "Hover stats creatures", "Hover stats build pieces"),
        F("taming", World, "1 - Quality of Life", "Taming time multiplier", "Taming and breeding times", "Время приручения и разведения",
            "How long taming, breeding and growing up take, for every animal or for each one on its own, with a label above the animal that says how it is going.",
            "Сколько идут приручение, разведение и взросление, для всех зверей сразу или для каждого отдельно, с подписью над зверем о ходе дела.",
            "Taming times", "Show taming progress", "Breeding limit multiplier", "Breeding times", "Show breeding status",
            "Animal grow up times"),
        F("tame-pantry", World, "1 - Quality of Life", "Tames eat from nearby chests", "Tames eat from chests", "Приручённые едят из сундуков",
            "A hungry animal that finds no food on the ground takes what it likes from a nearby chest or feeder.",
            "Голодный зверь, не найдя еды на земле, берёт своё из ближнего сундука или кормушки.",
            "Tame pantry range", "Animal food attraction range"),
        F("tames-follow", World, "1 - Quality of Life", "All tames can follow", "All tames can follow", "За тобой идёт любой приручённый",
            "Press the use key on any tamed animal to make it follow you or stay, not just a wolf.",
            "Нажми клавишу использования на любом приручённом звере, чтобы он шёл за тобой или ждал, не только на волке."),
        F("compass", Interface, "1 - Quality of Life", "Compass", "Compass", "Компас",
            "A compass bar across the top or bottom of the screen that turns with the camera, and can carry your pins, your bed, your tombstone, portals and ships.",
            "Полоса компаса сверху или снизу экрана, которая поворачивается с камерой и может нести твои метки, кровать, могилу, порталы и корабли.",
            "Compass markers", "Deaths on the compass", "Compass marker range", "Compass position", "Compass scale"),
        F("crafting-search", Crafting, "1 - Quality of Life", "Crafting search", "Search and sort recipes", "Поиск и сортировка рецептов",
            "A search box above the recipe list and a button that changes how the list is sorted.",
            "Поле поиска над списком рецептов и кнопка, меняющая порядок списка.",
            "Craft sort button"),
        F("looting", World, "6 - World", "Looting skill", "Looting skill", "Навык добычи",
            "A Looting skill that rises whenever a kill drops loot, and pays back more stackable loot as it goes, with a knife bonus on animals.",
            "Навык добычи растёт, когда с убитого что то падает, и со временем даёт больше складируемой добычи, с прибавкой за нож на зверях.",
            "Looting bonus at 100", "Looting on tamed animals", "Looting on wild creatures", "Looting on humanoids",
            "Looting knife bonus"),
        F("ore-support", Production, "1 - Quality of Life", "Show ore support", "Ore support", "Опора жилы",
            "Hold a pickaxe and an ore deposit shows which chunks hold the rest up, and ore that would have floated or sunk stays where it belongs.",
            "Возьми кирку, и жила покажет, какие куски держат остальные, а руда, которая повисла бы или утонула, остаётся на месте.",
            "Ore support key", "No floating ore", "Flametal ore never sinks"),
        F("ore-map", Interface, "1 - Quality of Life", "Mark ore on your map", "Mark ore on your map", "Отмечать руду на карте",
            "Every deposit you walk past gets a pin on your map, so you can come back for it with a cart.",
            "Каждая жила, мимо которой ты прошёл, получает метку на карте, чтобы вернуться за ней с телегой.",
            "Ore mark range"),
        F("map-icons", Interface, "1 - Quality of Life", "Extra map icons", "Extra map icons", "Больше значков карты",
            "More pin shapes to choose from when you mark your map.",
            "Больше форм меток на выбор, когда ты отмечаешь карту.",
            "Extra map icon key"),
        F("yields", Production, "5 - Production", "Resource yield multiplier", "What things give", "Сколько всего даёт",
            "Scales what trees, rocks, deposits, creatures, smelters and the forge hand back, each on its own dial.",
            "Меняет отдачу деревьев, камней, жил, существ, плавилен и кузни, для каждого свой множитель.",
            "Pickup yield multiplier", "Creature loot multiplier", "Smelter output", "Bronze per craft"),
        F("crop-growth", Production, "5 - Production", "Plant grow time multiplier", "Crop grow times", "Время роста посевов",
            "How long crops and bushes take, for everything at once or for each crop on its own, and whether rain hurries them along.",
            "Сколько растут посевы и кусты, сразу для всего или для каждой культуры отдельно, и торопит ли их дождь.",
            "Crop grow times", "Bush regrow times", "Rain speeds up crops"),
        F("beehives", Production, "5 - Production", "Beehive speed multiplier", "Beehives", "Ульи",
            "How fast a hive works, how much honey it holds, and whether the bees hurry along the crops around it.",
            "Как быстро работает улей, сколько мёда он держит и торопят ли пчёлы посевы вокруг.",
            "Beehive honey multiplier", "Beehive capacity", "Beehives speed up crops",
            "Beehive pollination range", "Show beehive pollination range"),
        F("smoke", Production, "5 - Production", "Fire needs open space above", "Fire and smoke", "Огонь и дым",
            "How much room a fire needs above it, how big its smoke is, and whether smoke slips through open pieces.",
            "Сколько места огню нужно сверху, насколько велик его дым и проходит ли дым сквозь открытые детали.",
            "Smoke size", "Smoke passes open pieces", "Fireplace fuel duration multiplier"),
        F("station-speed", Production, "5 - Production", "Smelter speed multiplier", "Station speeds", "Скорость станков",
            "How fast smelters, kilns, furnaces and fermenters get through their work.",
            "Как быстро плавильни, углевыжигательные печи, домны и бродильни справляются с работой.",
            "Fermenter speed multiplier"),
        F("instant-loot", World, "6 - World", "Instant enemy loot", "Instant enemy loot", "Добыча падает сразу",
            "Loot pops out as soon as an enemy dies instead of waiting for the body to settle.",
            "Добыча выпадает сразу после смерти врага, не дожидаясь, пока тело уляжется."),
        F("durability", Crafting, "9 - Crafting and inventory", "Item durability loss multiplier", "Wear and repair cost", "Износ и цена починки",
            "How fast gear wears out, what repairing costs, and whether worn out gear is gone for good, with some of its materials back.",
            "Как быстро изнашивается снаряжение, сколько стоит починка и пропадает ли изношенное насовсем с возвратом части материалов.",
            "Gear breaks at zero durability", "Broken gear material return", "Repair cost"),
        F("craft-amounts", Crafting, "9 - Crafting and inventory", "Craft several amount", "Craft several at once", "Крафт сразу помногу",
            "How many one press of Craft makes, and how many a held Shift makes.",
            "Сколько делает одно нажатие Craft и сколько делает нажатие с Shift.",
            "Crafting queue amount"),
        F("extra-upgrades", Crafting, "9 - Crafting and inventory", "Extra upgrade levels", "Extra upgrade levels", "Лишние уровни улучшения",
            "How many quality levels above the game's top quality a station may take your gear.",
            "На сколько уровней качества выше игрового предела станок может поднять твоё снаряжение."),
        F("quick-stack", Crafting, "9 - Crafting and inventory", "Quick-stack key", "Quick-stack and sort", "Быстрая раскладка и сортировка",
            "One key puts what you carry into nearby chests that already hold the same thing, another sorts a bag or a chest.",
            "Одна клавиша раскладывает ношу по ближним сундукам с тем же добром, другая сортирует сумку или сундук.",
            "Quick-stack range", "Sort key"),
        F("stacks-weight", Crafting, "1 - Quality of Life", "Stack size multiplier", "Stacks, weight and reach", "Стопки, вес и радиус подбора",
            "How many fit in a stack, how much it all weighs, how much you can carry and how far you pick things up without pressing a key.",
            "Сколько влезает в стопку, сколько всё весит, сколько ты унесёшь и с какого расстояния вещи подбираются сами.",
            "Item weight multiplier", "Carry weight bonus", "Auto pickup range multiplier"),
        F("death-losses", Player, "1 - Quality of Life", "Skill loss on death multiplier", "What dying costs", "Чего стоит смерть",
            "How much skill a death takes, a floor it never drops below, how long No skill loss and Corpse run last, and whether your gear and your eaten food come back with you.",
            "Сколько навыка забирает смерть, ниже какого уровня она не опускает, сколько держатся Без потери навыков и Бег к могиле, и возвращаются ли с тобой снаряжение и съеденная еда.",
            "Skill level floor on death", "No skill loss duration", "Corpse run duration",
            "Keep gear on death", "Keep food after death"),
        F("skill-xp", Player, "2 - Player", "Skill XP multiplier", "Skill XP multiplier", "Множитель опыта навыков",
            "How fast every skill levels up. 0 means skills never rise.",
            "Как быстро растут все навыки. 0 означает, что навыки не растут вовсе."),
        F("base-stats", Player, "2 - Player", "Base health bonus", "Health, stamina and eitr", "Здоровье, выносливость и эйтр",
            "What you start with before any food, how fast it comes back, and what running and swinging cost.",
            "С чем ты начинаешь до всякой еды, как быстро это восполняется и сколько стоят бег и удары.",
            "Base stamina bonus", "Base eitr bonus", "Health regen multiplier", "Stamina regen multiplier",
            "Eitr regen multiplier", "Stamina cost multiplier"),
        F("movement", Player, "2 - Player", "Run speed multiplier", "How you move", "Как ты двигаешься",
            "Run speed, a boost on paved roads, whether heavy armour slows you, and how much a fall hurts.",
            "Скорость бега, прибавка на мощёной дороге, замедляет ли тяжёлая броня и насколько больно падать.",
            "Path speed multiplier", "Armour never slows you", "Fall damage multiplier"),
        F("crouch", Player, "2 - Player", "Smaller body when crouching", "Smaller body when crouching", "Ниже ростом в приседе",
            "Crouching really lowers you, so you fit under low beams and through gaps you could not walk through.",
            "Присед и правда опускает тебя, так что ты пройдёшь под низкой балкой и в щель, куда стоя не влезть.",
            "Crouch height"),
        F("comfort", Player, "2 - Player", "Comfort range multiplier", "Comfort and rest", "Уют и отдых",
            "How far comfort pieces count, how much comfort you get on top, and how long rested lasts.",
            "На какое расстояние считается уют, сколько уюта добавляется сверху и сколько держится отдых.",
            "Comfort level bonus", "Rested duration multiplier"),
        F("food", Player, "2 - Player", "Food duration multiplier", "How food wears off", "Как расходится еда",
            "How long a food lasts and how its health, stamina and eitr fall away while it wears off.",
            "Сколько держится еда и как её здоровье, выносливость и эйтр спадают по мере расхода.",
            "Food decay curve", "Your food runs out together"),
        F("auto-eat", Player, "2 - Player", "Auto eat", "Auto eat", "Автоеда",
            "A warning when a food is nearly gone, the same food eaten again from your bag by itself, and food that stands still near a crafting station or on a ship.",
            "Предупреждение, когда еда почти закончилась, та же еда съедается из сумки сама, и еда, что стоит на месте у станции крафта или на корабле.",
            "Auto eat warning percent", "Auto eat percent", "Auto eat pauses near a workbench or on a boat"),
        F("wet", Player, "2 - Player", "Wet effect", "Wet effect", "Эффект промокания",
            "What being Wet does to you, from the game's own penalty to none at all.",
            "Что делает с тобой промокание, от игрового штрафа до полного его отсутствия."),
        F("weapon-readout", Interface, "4 - Combat", "Weapon readout", "Weapon readout", "Сводка по оружию",
            "A small readout by the crosshair for the weapon in your hand: ammo a bow will fire, attacks your stamina allows, and where you want it on screen.",
            "Небольшая сводка у прицела по оружию в руке: сколько выстрелит лук, сколько ударов хватит выносливости, и где ей стоять на экране.",
            "Weapon readout position", "Weapon readout across", "Weapon readout up"),
        F("combat-balance", Production, "4 - Combat", "Enemy damage multiplier", "Combat balance", "Баланс боя",
            "How hard enemies hit, how hard you hit, how much health they have and how often they turn up with stars.",
            "Как сильно бьют враги, как сильно бьёшь ты, сколько у них здоровья и как часто они приходят со звёздами.",
            "Player damage multiplier", "Enemy health multiplier", "Creature star chance multiplier"),
        F("combat-feel", Production, "4 - Combat", "Shield follows weapon", "Combat comforts", "Удобства в бою",
            "Small helps in a fight: the shield follows the weapon, axes combo on trees, crossbows stay loaded, footing on a slope, and arrows fly through grates.",
            "Мелкие удобства в бою: щит идёт за оружием, топор бьёт сериями по деревьям, арбалет остаётся заряжен, опора на склоне и стрелы летят сквозь решётки.",
            "Axe combos on trees", "Keep crossbows loaded", "Slope combat help", "Arrows pass through cages and grates"),
        F("build-tools", Building, "3 - Building", "Hammer, hoe and cultivator never wear out", "Build tools never tire", "Строительный инструмент не устаёт",
            "The hammer, hoe and cultivator never wear down and cost no stamina, so a long build never waits on food.",
            "Молот, мотыга и культиватор не изнашиваются и не тратят выносливость, так что долгая стройка не ждёт еды.",
            "Hammer, hoe and cultivator cost no stamina"),
        F("build-range", Building, "3 - Building", "Build range multiplier", "Build and station reach", "Радиус стройки и станков",
            "How far you can place and repair, how far a workbench and its upgrades reach, how far a ward protects, and whether you may build in caves.",
            "Как далеко ты ставишь и чинишь, как далеко достают верстак и его улучшения, как далеко бережёт оберег и можно ли строить в пещерах.",
            "Workbench range multiplier", "Workbench extension range multiplier",
            "Ward range multiplier", "Build in caves and crypts"),
        F("weatherproof", Building, "3 - Building", "Waterproof pieces with tar or resin", "Keeping the weather out", "Защита от непогоды",
            "Seal a piece with tar or resin, let a floor above count as a roof, and set how hard rain wears the rest down.",
            "Залей деталь смолой или живицей, позволь полу сверху считаться крышей и задай, как сильно дождь точит остальное.",
            "Waterproof piece key", "Waterproofing cost", "Floors count as a roof", "Rain wear multiplier"),
        F("auto-doors", Building, "3 - Building", "Doors open as you walk up", "Doors open by themselves", "Двери открываются сами",
            "Doors and gates swing open as you walk up, close again behind you, and a mirrored pair moves together.",
            "Двери и ворота открываются, когда ты подходишь, закрываются за тобой, а зеркальная пара ходит вместе.",
            "Auto door range", "Doors close behind you", "Auto close delay", "Double doors open together"),
        F("blueprints", Building, "3 - Building", "Blueprints", "Blueprints", "Чертежи",
            "Save what you built as a blueprint and put it down again somewhere else.",
            "Сохрани построенное как чертёж и поставь его заново в другом месте.",
            "Blueprint max pieces", "Blueprint select key", "Blueprint place key"),
        F("copy-piece", Building, "3 - Building", "Copy piece with the hammer", "Copy a piece with the hammer", "Копировать деталь молотом",
            "Aim at a piece with the hammer out and press a key to switch to that same piece, turned the same way.",
            "Наведи молот на деталь и нажми клавишу, чтобы взять такую же, повёрнутую так же.",
            "Copy piece key"),
        F("free-rotation", Building, "3 - Building", "Free rotation", "Free rotation", "Свободный поворот",
            "Turn, tilt and roll a piece before you place it, in steps as fine as you like.",
            "Поворачивай, наклоняй и кати деталь перед установкой, шагом любой точности.",
            "Rotation step", "Tilt forward key", "Tilt back key", "Roll left key", "Roll right key", "Reset rotation key"),
        F("item-stands", Building, "3 - Building", "Item stands take any item", "Item stands take any item", "Подставки принимают что угодно",
            "Item stands, weapon racks and the armour stand hold whatever you give them, not just their short list.",
            "Подставки, стойки для оружия и стойка для брони держат что дашь, а не только свой короткий список."),
        F("clock", Interface, "1 - Quality of Life", "Clock", "Clock", "Часы",
            "The time of day on screen, so you know how long you have before dark.",
            "Время суток на экране, чтобы знать, сколько осталось до темноты."),
        F("lighter-graphics", Interface, "1 - Quality of Life", "Lighter graphics", "Lighter graphics", "Полегче для видеокарты",
            "Turn down shadows, grass, detail and effects, and hide the dust puffs, for a steadier frame rate on a tired machine.",
            "Убавь тени, траву, детали и эффекты и спрячь клубы пыли, чтобы кадры держались ровнее на уставшей машине.",
            "Lighter graphics shadows", "Lighter graphics grass", "Lighter graphics detail",
            "Lighter graphics effects", "Hide dust clouds"),
        F("brightness", Interface, "1 - Quality of Life", "Night brightness", "Brightness and fog", "Яркость и туман",
            "How dark the night is, how thick the fog is, and a brightness dial for each biome on its own.",
            "Насколько темна ночь, насколько густ туман и отдельная яркость для каждого биома.",
            "Fog density", "Meadows brightness", "Black Forest brightness", "Swamp brightness", "Mountain brightness",
            "Plains brightness", "Mistlands brightness", "Ashlands brightness", "Deep North brightness",
            "Ocean brightness", "Hide the sky tree"),
        F("day-length", World, "6 - World", "Day length in seconds", "Day length", "Длина дня",
            "How many seconds a full day and night takes.",
            "Сколько секунд длятся полные сутки."),
        F("world-save", Server, "6 - World", "World save interval minutes", "How often the world saves", "Как часто сохраняется мир",
            "How many minutes pass between world saves on a server.",
            "Сколько минут проходит между сохранениями мира на сервере."),
        F("seasons", World, "6 - World", "Seasons", "Seasons", "Времена года",
            "The year turns through seasons that can change the weather, the growth of crops, the colour of the grass and the bite of winter.",
            "Год идёт по временам года, которые меняют погоду, рост посевов, цвет травы и суровость зимы.",
            "Days per season", "Starting season", "Seasons change crop growth", "Seasons change the weather",
            "Cold winters", "Seasons tint the grass", "Bushes rest in winter", "Seasons turn the trees"),
        F("season-hud", Interface, "1 - Quality of Life", "Show season on the HUD", "Season on the HUD", "Время года на экране",
            "The season and the day of it on screen, wherever you want it.",
            "Время года и его день на экране, там, где тебе удобно.",
            "Season position", "Season across", "Season up"),
        F("stations-chests", Crafting, "8 - Containers", "Stations use nearby chests", "Stations use nearby chests", "Станки берут из сундуков",
            "Smelters, kilns and the rest draw from chests around them, and one key fills them from what you carry.",
            "Плавильни, печи и прочие берут из сундуков вокруг, а одна клавиша наполняет их тем, что ты несёшь.",
            "Stations that use chests", "Quick fill stations", "Quick fill modifier"),
        F("sailing-view", Sailing, "10 - Sailing", "Sailing zoom out", "Seeing past the sail", "Обзор из за паруса",
            "How far the camera pulls back at the helm and how much of the sail you can see through.",
            "Насколько камера отъезжает у руля и насколько парус становится прозрачным.",
            "See through sails"),
        F("sailing-skill", Sailing, "10 - Sailing", "Sailing skill", "Sailing skill", "Навык мореходства",
            "A Sailing skill that rises with the miles you cover under sail.",
            "Навык мореходства растёт с милями, пройденными под парусом."),
        F("explore-radius", World, "6 - World", "Explore radius on land", "How far you uncover the map", "Насколько далеко открывается карта",
            "How much of the map you uncover as you go, on land and at sea.",
            "Сколько карты открывается по пути, на суше и в море.",
            "Explore radius at sea"),
        F("wishbone", World, "6 - World", "Wishbone finds", "What the Wishbone finds", "Что находит Кость желаний",
            "Choose what the Wishbone hunts for, how far it reaches, and a key that drops a marker on the nearest find.",
            "Выбери, что ищет Кость желаний, как далеко она достаёт, и клавишу, что ставит метку на ближайшей находке.",
            "Wishbone reach", "Wishbone target key"),
        F("server-characters", Server, "6 - World", "Server keeps characters", "Server keeps characters", "Сервер хранит персонажей",
            "Characters live on the server rather than on each player's machine, so nobody arrives with gear from somewhere else.",
            "Персонажи живут на сервере, а не на машине игрока, и никто не приходит со снаряжением со стороны.",
            "Server characters start fresh"),
    };

    /// <summary>Whether a setting's value differs from its vanilla value, both normalised for the setting's type.</summary>
    public static bool DiffersFromVanilla(ConfigEntry e) =>
        !SettingVanilla.Same(SettingsFile.Normalize(e.Value, e.TypeName), SettingsFile.Normalize(VanillaOf(e), e.TypeName));

    /// <summary>
    /// The vanilla value the file's row carries; failing that its default if it has one, and otherwise
    /// what <see cref="SettingVanilla"/> knows for it.
    /// </summary>
    public static string VanillaOf(ConfigEntry e) =>
        e.VanillaValue ?? (e.DefaultValue.Trim().Length > 0 ? e.DefaultValue : SettingVanilla.Of(e));

    /// <summary>
    /// On for a flag setting that is on and for any other setting set away from vanilla, because for
    /// those the switch is the value being put somewhere else.
    /// </summary>
    public static bool IsOn(ConfigEntry e) => e.Kind == SettingKind.Toggle ? e.BoolValue : DiffersFromVanilla(e);

    /// <summary>
    /// Who decides this setting's value in a multiplayer session: the server for a synced setting, the
    /// server's player options for one whose description says so, and otherwise you.
    /// </summary>
    public static FeatureScope ScopeOf(ConfigEntry e) =>
        SettingVanilla.IsSynced(e) ? FeatureScope.Server :
        e.Description.Contains(FollowsServerMark, StringComparison.OrdinalIgnoreCase)
            ? FeatureScope.FollowsServer : FeatureScope.Yours;

    /// <remarks>
    /// <paramref name="newIds"/> are the settings the last update brought, by the id <see cref="WhatsNew.Id"/>
    /// gives them; a feature is new when any of its settings is. A feature whose own setting is missing is
    /// left out.
    /// </remarks>
    public static List<FeatureState> Build(IEnumerable<ConfigEntry> entries, IEnumerable<string>? newIds = null)
    {
        // The entries are turned into a list once, because every feature then runs Find against
        // them once for its main key and once per related key. Re-running a lazy sequence that
        // many times could repeat work or see different data. Each Find is a linear scan, so the
        // total work grows with the number of rows, related keys and entries multiplied together.
        var list = entries.ToList();
        // A null newIds becomes an empty set, so no feature is marked new. Ids are compared
        // ignoring case, so an id that differs only in letter case from what WhatsNew.Id returns
        // still counts. Duplicate ids in the input collapse into one.
        var fresh = new HashSet<string>(newIds ?? [], StringComparer.OrdinalIgnoreCase);
        // This list grows only for features whose main setting is found, so it can end up shorter
        // than All.
        var states = new List<FeatureState>();
        // States are produced in the order the rows are written in All, not sorted by group. That
        // order is what Select returns for a blank query, and what OrderByDescending keeps among
        // equal scores.
        foreach (var def in All)
        {
            // The main setting is searched for first by key within the row's own section and then
            // by key alone. A row whose key exists only under another section still resolves to
            // that entry instead of being dropped.
            var main = Find(list, def.Key, def.Section);
            // A missing main setting means the feature is not offered at all. Its related settings
            // are not checked, and no error is raised, so a key that is misspelled in the table
            // just makes that feature vanish from the list.
            if (main == null)
            {
                continue;
            }

            // The main entry always goes in first, so the entries given to the state start with
            // the one that decides the feature. Related entries follow in the order the row lists
            // them.
            var dependents = new List<ConfigEntry> { main };
            // Related keys are looked up with the feature's own section first. Because Find falls
            // back to key alone, a related key that lives in another section is still picked up,
            // as long as some entry anywhere has that key.
            foreach (var key in def.Related)
            {
                // A related key that matches nothing returns null and is skipped, so a feature can
                // carry fewer entries than its row names. Nothing reports the missing ones.
                var dependent = Find(list, key, def.Section);
                // Two keys can resolve to the same entry, especially when the fallback finds one
                // by key alone, and a key could also resolve back to the main entry. The Contains
                // check, which uses the entry type's own equality, keeps each entry in the list
                // only once.
                if (dependent != null && !dependents.Contains(dependent))
                {
                    // Entries are appended in row order after the main one, so a row's related
                    // list controls the order its settings appear in.
                    dependents.Add(dependent);
                }
            }

            // A feature counts as new when any of its found entries, including the main one, has
            // an id in the fresh set. For example, if the last update brought only "Guild size
            // limit", its WhatsNew.Id is in the set, so the guilds feature is marked new while its
            // main Guilds setting is unchanged. Related keys that were not found cannot make a
            // feature new.
            states.Add(new FeatureState(def, main, dependents, dependents.Any(e => fresh.Contains(WhatsNew.Id(e)))));
        }

        // The caller gets a new list on each call. Nothing is cached here, so changed entries only
        // show up after Build is called again.
        return states;
    }

    // By exact section, because a key name alone is not unique across the file (Workbench range
    // multiplier). Failing that, by key alone.
    static ConfigEntry? Find(List<ConfigEntry> list, string key, string? section) =>
        list.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)
            && (section == null || string.Equals(e.Section, section, StringComparison.OrdinalIgnoreCase)))
        ?? list.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every filter is checked against values the FeatureState already holds. On and Off are exact
    /// opposites, so every feature passes exactly one of them. Yours is anything that is not
    /// Server, which means a setting that follows the server's player options counts as Yours. Any
    /// filter value not listed falls through to true and lets everything pass.
    /// </summary>
    public static bool Matches(FeatureState s, FeatureFilter filter) => filter switch
    {
        FeatureFilter.On => s.On,
        FeatureFilter.Off => !s.On,
        FeatureFilter.AtGameValue => s.AtGameValue,
        FeatureFilter.Adjusted => s.Changed,
        FeatureFilter.New => s.IsNew,
        FeatureFilter.Server => s.Scope == FeatureScope.Server,
        FeatureFilter.Yours => s.Scope != FeatureScope.Server,
        _ => true,
    };

    /// <summary>
    /// Whether a feature answers to a search, and how close the match is.
    ///
    /// Every word has to match. The name wins outright: what a person typed is something they can see,
    /// so a feature <b>called</b> Crafting comes before one that merely has crafting options underneath it.
    /// Option keys are next, then the feature's own line and group, then its settings' descriptions,
    /// groups, sections and choices. A word that matches only through a related term counts as an
    /// indirect match.
    /// </summary>
    public static (int Score, bool Direct) QueryScore(FeatureState s, string query)
    {
        // Splitting the query is left to SettingSearch.Words, and a null query is treated as empty
        // text instead of being passed on as null.
        var words = SettingSearch.Words(query ?? "");
        // A query with no words scores zero and counts as indirect. MatchesQuery and Select check
        // for a blank query first and let everything through, so a zero here only matters for
        // callers that use the score directly.
        if (words.Length == 0)
        {
            // Returning (0, false) here looks exactly like "no match", which is why the
            // blank-query check has to happen before the score is read.
            return (0, false);
        }

        // Both the English and the Russian names are turned into tokens, whatever the current
        // language, so a name can be found from either language.
        var name = SettingSearch.Tokens(s.Feature.NameEn + " " + s.Feature.NameRu);
        // Keys combine the keys of the entries Build actually found with every key the feature row
        // declares. A key that matched no entry can still be searched through the row.
        var keys = SettingSearch.Tokens(string.Join(" ", s.Entries.Select(e => e.Key).Concat(s.Feature.AllKeys)));
        // The line tier holds both one-line descriptions, the group label itself, and its shown
        // name. In English mode GroupName returns the label again, so the Russian group name only
        // becomes searchable while the UI is in Russian.
        var line = SettingSearch.Tokens(string.Join(" ", s.Feature.LineEn, s.Feature.LineRu, s.Feature.Group, GroupName(s.Feature.Group)));
        // The lowest tier pulls text from every found entry: its description, group, section and
        // each of its choices. A feature with many related settings therefore has a much wider
        // detail pool than one with a single setting.
        var detail = SettingSearch.Tokens(string.Join(" ", s.Entries.Select(e => e.Description + " " + e.Group + " " + e.Section + " " + string.Join(" ", e.Choices))));

        // The score is the sum of one weight per query word. Two words that each hit a name token
        // exactly give 200, while a name hit plus an exact key hit gives 160.
        var score = 0;
        // The match stays direct until any single word has to be rescued by a related term; one
        // such word is enough to make the whole result indirect.
        var direct = true;
        // Every word has to score, so each extra word can only narrow the results, never widen
        // them. Words are handled in query order, but since the weights are simply added, the
        // order does not change the total.
        foreach (var word in words)
        {
            // Each word is compared as its stem, and the token arrays are compared against that
            // stem as they are. Matching therefore relies on Tokens and Stem producing comparable
            // forms.
            var stem = SettingSearch.Stem(word);
            // The weight is the best tier the stem reaches in WordScore, checked from the name
            // down to prefixes in the detail text.
            var weight = WordScore(stem, name, keys, line, detail);
            // A zero means the stem hit no token in any tier, exactly or as a prefix. Only then
            // are related terms tried, so a word that matches directly never gets the weaker
            // rescue.
            if (weight == 0)
            {
                // Nothing matched the word itself: a related term that matches still counts, as an
                // indirect match.
                foreach (var other in SettingSearch.RelatedTo(word, stem))
                {
                    // Each related term is stemmed and checked against all four tiers just like a
                    // query word. The loop keeps going after a hit, but a hit only ever sets the
                    // weight to 1, so several matching related terms still add just one point.
                    if (WordScore(SettingSearch.Stem(other), name, keys, line, detail) > 0)
                    {
                        // A rescued word is worth one point, whatever tier the related term hit.
                        // For example, a direct name hit of 100 plus one rescued word totals 101,
                        // which still loses to any two-word result where both words match
                        // directly.
                        weight = 1;
                    }
                }

                // If no related term matched either, the word cannot be satisfied anywhere, so the
                // whole feature fails the query at once.
                if (weight == 0)
                {
                    // The early return skips the remaining words: one unmatched word is enough to
                    // rule the feature out, whatever the others would score.
                    return (0, false);
                }

                // This flag is only cleared after a related term has rescued the word, so Select
                // can later keep direct hits and drop this result when any direct hit exists.
                direct = false;
            }

            // By this point the weight is at least 1, so a feature that gets past every word
            // always ends with a score above zero.
            score += weight;
        }

        // The score rewards both how many words there are and where each one matched. Select
        // compares scores only among the results it keeps, so a three-word query naturally scores
        // higher than a one-word query.
        return (score, direct);
    }

    static int WordScore(string stem, string[] name, string[] keys, string[] line, string[] detail)
    {
        // An empty stem would be a prefix of every token, so it is turned away with zero here.
        // Such a word can still be rescued through related terms in QueryScore.
        if (stem.Length == 0)
        {
            // Zero is the "no match" answer that makes QueryScore try related terms.
            return 0;
        }

        // Prefix matching is allowed only for stems of three or more characters. Two-letter stems
        // must match a whole token, because otherwise something like "ax" would be a prefix of far
        // too many words.
        var substring = stem.Length >= 3;
        // Contains on the array is a whole-token equality test, not a search inside the text, so
        // the stem has to equal a complete name token.
        if (name.Contains(stem))
        {
            // The top weight means one word found in the name outweighs any other single-word
            // match.
            return 100;
        }

        // StartsWith uses ordinal comparison, which is case-sensitive, so a prefix match needs the
        // stem and the tokens to already share their letter case.
        if (substring && name.Any(t => t.StartsWith(stem, StringComparison.Ordinal)))
        {
            // For example, the stem "craft" is a prefix of a name token such as "crafting", so it
            // scores 80 here, still above an exact hit in the keys.
            return 80;
        }

        // The key tokens include keys declared on the row as well as keys of entries that were
        // found. Typing part of a setting's name therefore finds its feature even when the
        // feature's own name does not contain that word.
        if (keys.Contains(stem))
        {
            // An exact key hit ranks above every match in the line or detail text but below any
            // name match.
            return 60;
        }

        // Key prefixes also need the three-character minimum.
        if (substring && keys.Any(t => t.StartsWith(stem, StringComparison.Ordinal)))
        {
            // A key prefix at 45 still beats an exact word in the feature's line, so setting names
            // count for more than the description text.
            return 45;
        }

        // Line tokens cover both one-line descriptions and the group text, so typing a group label
        // such as "Sailing" matches here for every feature in that group.
        if (line.Contains(stem))
        {
            // The same weight applies whether the word came from a description or from the group
            // label, so a group search ranks its own features by other words or by table order.
            return 30;
        }

        // An exact word in the detail pool is checked before any prefix in the line tier, so 20
        // beats a line-prefix 12.
        if (detail.Contains(stem))
        {
            // The detail tier is the widest text pool, which is why even an exact match here
            // weighs little.
            return 20;
        }

        // Line prefixes are only tried after every exact match has failed.
        if (substring && line.Any(t => t.StartsWith(stem, StringComparison.Ordinal)))
        {
            // For example, the stem "harb" is a prefix of "harbour" in the sea-and-waves line and
            // scores 12, as long as nothing earlier matched.
            return 12;
        }

        // The last tier, tried only when nothing else matched, looks for prefixes across every
        // entry's description, group, section and choices.
        if (substring && detail.Any(t => t.StartsWith(stem, StringComparison.Ordinal)))
        {
            // The smallest direct weight, though still well above the single point a word earns
            // through a related term.
            return 8;
        }

        // No tier matched, so QueryScore will turn to related terms for this word.
        return 0;
    }

    /// <summary>True for an empty query, or for one that scores against the feature.</summary>
    public static bool MatchesQuery(FeatureState s, string query) =>
        (query ?? "").Trim().Length == 0 || QueryScore(s, query).Score > 0;

    /// <summary>
    /// The filter is applied first, then the query, so search only ranks features the filter
    /// already allows. The result is a new list; the input is not changed.
    /// </summary>
    public static List<FeatureState> Select(IEnumerable<FeatureState> states, FeatureFilter filter, string? query)
    {
        // The filter is checked once per state, and the survivors are kept in the order they came
        // in.
        var list = states.Where(s => Matches(s, filter)).ToList();
        // A null or whitespace-only query counts as no query, the same rule MatchesQuery uses, so
        // both agree on when everything passes.
        if ((query ?? "").Trim().Length == 0)
        {
            // With no query the filtered list comes back in input order, which for Build's output
            // is the order of the rows in All.
            return list;
        }

        // A feature that matches only through a related term is offered only when nothing matches
        // directly.
        var hits = list.Select(s => { var (score, direct) = QueryScore(s, query!); return (s, score, direct); })
            .Where(h => h.score > 0).ToList();
        // As soon as one feature matches directly, every feature that matched only through related
        // terms is dropped. Indirect results are shown only when there is nothing else to show.
        if (hits.Any(h => h.direct))
        {
            // Only direct hits are kept here, so an indirect result never ranks among direct ones
            // even though it could not outscore them anyway.
            hits = hits.Where(h => h.direct).ToList();
        }

        // Higher scores come first. OrderByDescending is a stable sort, so features with equal
        // scores keep their earlier order, which is the row order in All when the states came from
        // Build.
        return hits.OrderByDescending(h => h.score).Select(h => h.s).ToList();
    }

    /// <summary>How many features are on.</summary>
    public static int OnCount(IEnumerable<FeatureState> states) => states.Count(s => s.On);

    /// <summary>How many FEATURES are at their game value.</summary>
    public static int AtGameValueCount(IEnumerable<FeatureState> states) => states.Count(s => s.AtGameValue);

    /// <summary>How many of the given settings are switches that are on.</summary>
    public static int OnInSection(IEnumerable<ConfigEntry> entries) => entries.Count(e => e.Kind == SettingKind.Toggle && e.BoolValue);
}
