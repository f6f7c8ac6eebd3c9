namespace MidgardPlusLauncher.Core;

/// <summary>One slot of the radial menu, shown in the editor's preview.</summary>
public sealed record RadialPlace(int Slot, int Layer, int Position);

/// <remarks>
/// <para>
/// The preview shows where each button's slot sits, in the shape of the in-game wheel. A group is
/// laid out on one of two segment counts:
/// </para>
/// <list type="bullet">
///   <item><description>8 segments up to 8 buttons, stepping 45°;</description></item>
///   <item><description>12 segments from 9 up, stepping 30°.</description></item>
/// </list>
/// <para>
/// A group that fills its segment count wraps onto further wheels of the same size, one
/// segments-sized group per wheel.
/// </para>
/// </remarks>
public static class RadialPreview
{
    /// <summary>
    /// The segment counts a wheel can use. <see cref="SegmentsFor"/> takes the next one up once a
    /// group has more buttons than the previous one holds.
    /// </summary>
    public static readonly int[] ElementsRange = [8, 12];

    /// <summary>The slots of the wheel: the built-in buttons, the valid custom ones and the keys page.</summary>
    public static List<RadialSlot> Slots(IReadOnlyList<RadialButton> buttons)
    {
        // A slot's number is its index in this list, so Back is always slot 0 and the order here
        // is the order on the wheel.
        List<RadialSlot> slots =
        [
            new()
            {
                Label = "Back",
                Detail = "Goes back to the main radial menu",
                Kind = RadialSlotKind.Back,
            },
            BuiltIn("Plan mode", "On or Off", "Hammer", "Shows when Builder plans is on"),
            BuiltIn("Build camera", "On or Off", "Lantern", "Shows when Build camera is on"),
            BuiltIn("World grid", "On or Off", "Hammer", "Shows when World grid is on"),
            BuiltIn("Zone borders", "On or Off", "Hammer", "Shows when Zone borders is on"),
            BuiltIn("Excavation", "Opens the dig shapes", "PickaxeAntler",
                    "Shows when Excavation is on"),
            BuiltIn("Guide and leaderboard", "Opens the guide and leaderboard", "Coins", ""),
            BuiltIn("Admin panel", "Opens the admin panel", "Wishbone",
                    "Shows for this server's admins"),
        ];

        // ExtraIndex is the position in the full button list, skipped buttons included. That keeps
        // it usable with MoveExtra even where the slot number differs from it.
        for (int i = 0; i < buttons.Count; i++)
        {
            RadialButton button = buttons[i];
            string label = SettingPickers.CleanRadialText(button.Name);
            if (!button.Valid || label.Length == 0)
            {
                continue;
            }

            slots.Add(new RadialSlot
            {
                Label = label,
                Detail = Subtitle(button),
                Icon = SettingPickers.CleanRadialText(button.Icon),
                Kind = RadialSlotKind.Extra,
                ExtraIndex = i,
            });
        }

        // Added last, so the keys page always takes the highest slot.
        slots.Add(new RadialSlot
        {
            Label = "Change keys",
            Detail = "Opens a page to change MidgardPlus keys",
            Icon = "Chain",
            Kind = RadialSlotKind.Keys,
        });

        return slots;
    }

    private static RadialSlot BuiltIn(string label, string detail, string icon, string condition) =>
        new()
        {
            Label = label,
            Detail = detail,
            Icon = icon,
            Condition = condition,
            Kind = RadialSlotKind.BuiltIn,
        };

    /// <summary>The one line under a slot's label, describing what the button does.</summary>
    public static string Subtitle(RadialButton button)
    {
        string target = SettingPickers.CleanRadialText(button.Target);
        // Only a positive amount gets a plus added here; zero and negative amounts get none.
        string amount = (button.Amount > 0 ? "+" : "") + SettingPickers.FormatStepAmount(button.Amount);
        if (target.Length == 0)
        {
            return button.Kind switch
            {
                RadialAction.Method => Lang.S("Runs a method, not set yet"),
                RadialAction.Toggle => Lang.S("Switches a setting on or off, not set yet"),
                RadialAction.Step => Lang.S("Changes a setting by {0}, not set yet", amount),
                _ => Lang.S("Presses a key, not set yet"),
            };
        }

        return button.Kind switch
        {
            RadialAction.Method => Lang.S("Runs {0}", target),
            RadialAction.Toggle => Lang.S("Switches {0} on or off", target),
            RadialAction.Step => Lang.S("Changes {0} by {1}", target, amount),
            _ => Lang.S("Presses {0}", target),
        };
    }

    /// <summary>The segment count a group of <paramref name="count"/> buttons is laid out on.</summary>
    public static int SegmentsFor(int count)
    {
        // There is no break: ElementsRange is ascending, so the last entry the count exceeds wins.
        // 0 to 8 buttons give 8, and 9 or more give 12.
        int segments = ElementsRange[0];
        for (int i = 0; i < ElementsRange.Length - 1; i++)
        {
            if (count > ElementsRange[i])
            {
                segments = ElementsRange[i + 1];
            }
        }

        return segments;
    }

    /// <summary>
    /// Where each slot lands on the wheels, sorted by slot. <c>Layer</c> is the wheel and
    /// <c>Position</c> the segment on it.
    /// </summary>
    public static List<RadialPlace> Layout(int count)
    {
        List<RadialPlace> places = [];
        int segments = SegmentsFor(count);

        // Only a group smaller than its segment count (0 to 7 on 8, 9 to 11 on 12) is centred.
        // Exactly 8 or 12 fill one wheel through the other branch, and zero buttons give an empty
        // list.
        if (count < segments)
        {
            // A group smaller than its segment count is centred on position 0.
            int half = count / 2;
            for (int i = 0; i < count; i++)
            {
                // Example for 5 buttons, half 2: slot 0 lands at position 0 (twelve o'clock),
                // slots 1 and 2 at positions 6 and 7 to its left, and slots 3 and 4 at positions 1
                // and 2 to its right.
                int slot = i < half ? i + 1 : i == half ? 0 : i;
                places.Add(new RadialPlace(slot, 0, Mod(i - half, segments)));
            }
        }
        else
        {
            // Each wheel takes one segments-sized group in button order, and the next group starts
            // a fresh wheel.
            for (int i = 0; i < count; i++)
            {
                // Example for 20 buttons on 12 segments: slots 0 to 11 fill wheel 0, and slots 12
                // to 19 take positions 0 to 7 of wheel 1.
                places.Add(new RadialPlace(i, i / segments, i % segments));
            }
        }

        // The centred branch adds slots out of order, so this sort is what keeps the result in
        // slot order.
        places.Sort((a, b) => a.Slot.CompareTo(b.Slot));
        return places;
    }

    /// <summary>How many wheels a group of <paramref name="count"/> buttons needs, one at least.</summary>
    public static int Layers(int count)
    {
        int segments = SegmentsFor(count);
        // Ceiling division: 20 buttons on 12 segments need (20 + 11) / 12 = 2 wheels, and zero
        // buttons still get one.
        return Math.Max(1, (count + segments - 1) / segments);
    }

    /// <summary>The angle, in degrees clockwise from twelve, of a position's segment.</summary>
    public static double CenterAngle(int position, int segments) =>
        Mod(position, segments) * 360.0 / segments;

    /// <summary>A point on a circle of the given radius, twelve o'clock first, clockwise.</summary>
    public static (double X, double Y) Polar(double cx, double cy, double radius, double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        // Sine for x and minus cosine for y put 0° at the top and 90° at the right, since screen y
        // grows downward.
        return (cx + radius * Math.Sin(radians), cy - radius * Math.Cos(radians));
    }

    /// <summary>The slot a given custom-button index is drawn at, or -1 if it isn't on the wheel.</summary>
    public static int SlotOfExtra(IReadOnlyList<RadialSlot> slots, int extraIndex)
    {
        for (int i = 0; i < slots.Count; i++)
        {
            if (slots[i].Kind == RadialSlotKind.Extra && slots[i].ExtraIndex == extraIndex)
            {
                // The index into slots is the slot number, which is why it is returned directly.
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Moves the custom button at <paramref name="from"/> to <paramref name="to"/> in the button
    /// list, which is what changes the order on the wheel.
    /// </summary>
    public static bool MoveExtra(List<RadialButton> buttons, int from, int to)
    {
        // A no-op move or an index out of range returns false and leaves the list unchanged.
        if (from == to || from < 0 || to < 0 || from >= buttons.Count || to >= buttons.Count)
        {
            return false;
        }

        // The target index counts in the list after removal: moving index 1 to 3 in [a, b, c, d]
        // gives [a, c, d, b].
        RadialButton button = buttons[from];
        buttons.RemoveAt(from);
        buttons.Insert(to, button);
        return true;
    }

    /// <summary>The letter a label falls back to: its first letter or digit, upper-cased.</summary>
    public static string Glyph(string? text)
    {
        string value = text ?? "";
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (char.IsLetterOrDigit(c))
            {
                return char.ToUpperInvariant(c).ToString();
            }
        }

        // Null, empty, or a label with no letter or digit falls back to a question mark.
        return "?";
    }

    private static int Mod(int value, int by)
    {
        // C#'s % keeps the sign of the dividend, so -2 % 8 is -2, which is lifted to 6.
        int result = value % by;
        return result < 0 ? result + by : result;
    }
}
