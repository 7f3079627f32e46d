/*
 * Turns a time signature over 4 or 8 into a TimeSignatureInfo. It holds tick counts at 96 ticks
 * per quarter note, a bar accent pattern and the grid resolutions whose slots fit the beat and bar
 * evenly. GetInfo validates input, decides compound versus simple meter and the feel, then calls
 * BuildGridModes, which makes sure one mode is marked default. The default mode names are shared
 * static state: they are read from MAUI Preferences on first use and replaced by PersistGridMode
 * when a grid is chosen, so later GetInfo calls mark the new choice. TimeSignatureInfo then turns
 * its modes into grouped, sorted menu items.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Storage;

namespace RC600_Editor.RCDrummer.Classes {

    /// <summary>
    /// One grid resolution: TicksPerSlot is the slot size, and the slot counts are per display
    /// unit, beat and bar. TicksPerBeat and TicksPerBar are recomputed from slots. They equal the
    /// time signature's values because BuildGridModes keeps only slot sizes that divide beat and
    /// bar exactly. Example in 4/4 with 6 ticks per slot: 16 slots × 6 = 96 ticks per beat.
    /// </summary>
    public sealed class GridMode {

        public string Name { get; init; } = string.Empty;
        public int TicksPerSlot { get; init; }
        public int TicksPerBeat => SlotsPerBeat * TicksPerSlot;
        public int TicksPerBar => SlotsPerBar * TicksPerSlot;
        public int SlotsPerDisplayUnit { get; init; }
        public int SlotsPerBeat { get; init; }
        public int SlotsPerBar { get; init; }
        /// <summary>
        /// MajorGroupsPerBeat × SlotsPerMajorGroup always equals SlotsPerBeat, because
        /// BuildGridModes skips sizes whose beat does not split evenly.
        /// </summary>
        public int MajorGroupsPerBeat { get; init; }
        public int SlotsPerMajorGroup { get; init; }
        public bool IsDefault { get; init; }
        public bool IsTriplet { get; init; }
        public TimeSignatureInfo? TimeSignatureInfo { get; internal set; }

        public override string ToString() {
            return $"{Name}: {TicksPerSlot} ticks/slot, {SlotsPerDisplayUnit} slots/display unit, {SlotsPerBeat} slots/beat, {SlotsPerBar} slots/bar, {MajorGroupsPerBeat}x{SlotsPerMajorGroup}";
        }
    }
    /// <summary>
    /// Result of GetInfo, with every tick value based on 96 ticks per quarter note. For 6/8: base
    /// note 48, beat 144, 2 beats per bar, bar 288.
    /// </summary>
    public sealed class TimeSignatureInfo {

        public int Numerator { get; init; }
        public int Denominator { get; init; }
        public bool IsCompound { get; init; }
        public RhythmFeel Feel { get; init; }

        public int BaseNoteTicks { get; init; }
        public int TicksPerBeat { get; init; }
        public int BeatsPerBar { get; init; }
        public int TicksPerBar { get; init; }

        /// <summary>
        /// Lengths of the accent groups across the bar in base-note units. Each pattern
        /// GetBarAccentPattern returns adds up to the numerator.
        /// </summary>
        public IReadOnlyList<int> BarAccentPattern { get; init; } = Array.Empty<int>();

        /// <summary>
        /// First throws if no mode is marked default. Modes built through GetInfo always carry one.
        /// </summary>
        public GridMode DefaultGridMode => SupportedGridModes.First(x => x.IsDefault);

        public IReadOnlyList<GridMode> SupportedGridModes { get; init; } = Array.Empty<GridMode>();

        // Derived view properties for UI
        public int GroupingPerBeat { get; init; }

        public int DisplayUnitTicks { get; init; }
        public int DisplayUnitsPerBeat { get; init; }
        public int DisplayUnitsPerBar { get; init; }

        /// <summary>
        /// MajorLineEverySlots is copied from the default mode's SlotsPerMajorGroup, while every
        /// GridMode keeps its own value. MinorLineEverySlots is always 1.
        /// </summary>
        public int MajorLineEverySlots { get; init; }
        public int MinorLineEverySlots { get; init; }

        /// <summary>
        /// Rank within a group, keyed by TicksPerSlot. A tick size missing here sorts by its own
        /// tick count instead.
        /// </summary>
        private static readonly Dictionary<int, int> ResolutionOrder = new Dictionary<int, int> {
            { 12, 0 },// 1/8
            { 6, 1 }, // 1/16
            { 3, 2 }, // 1/32
            { 8, 3 }, // 1/8T
            { 4, 4 }, // 1/16T
            { 2, 5 }, // 1/48
            { 1, 6 }, // 1/96
        };

        /// <summary>
        /// Group rank: Straight, then Fine, then Triplet. Any other group name sorts last with 99.
        /// </summary>
        private static readonly Dictionary<string, int> GroupOrder = new Dictionary<string, int> {
            { "Straight", 0 },
            { "Fine", 1 },
            { "Triplet", 2 }
        };

        /// <summary>
        /// Builds one item per supported mode and returns a new collection on each call. Example in
        /// 4/4, where all seven sizes survive: 1/8 and 1/16 (Straight) come first, then 1/32, 1/48
        /// and 1/96 (Fine), then 1/8T and 1/16T (Triplet).
        /// </summary>
        public ObservableCollection<GridResolutionItem> GetResolutionItems() {
            var result = SupportedGridModes.Select(mode => new GridResolutionItem {
                Text = GetDisplayText(mode),
                ToolTipText = mode.Name,
                TicksPerSlot = mode.TicksPerSlot,
                IsDefault = mode.IsDefault,
                Mode = mode,
                Group = GetResolutionGroup(mode)
            }).OrderBy(x => GroupOrder.GetValueOrDefault(x.Group, 99))
            .ThenBy(x => ResolutionOrder.GetValueOrDefault(x.TicksPerSlot, x.TicksPerSlot)).ToList();

            return new ObservableCollection<GridResolutionItem>(result);
        }

        /// <summary>
        /// A label ending in T marks sizes 8 and 4 as Triplet. Sizes 1 to 3 are Fine, and
        /// everything else, including 12, 6 and unlisted sizes, is Straight.
        /// </summary>
        private string GetResolutionGroup(GridMode mode) {
            var displayText = GetDisplayText(mode);

            if (displayText.EndsWith("T", StringComparison.OrdinalIgnoreCase))
                return "Triplet";

            return mode.TicksPerSlot switch {
                1 or 2 or 3 => "Fine",
                _ => "Straight"
            };
        }

        /// <summary>
        /// The label depends on tick size alone, counted at 96 ticks per quarter note. For example,
        /// 6 ticks is a sixteenth because 96 / 16 = 6. Sizes not in the table show as a raw tick
        /// count.
        /// </summary>
        private string GetDisplayText(GridMode mode) {
            return mode.TicksPerSlot switch {
                12 => "1/8",
                8 => "1/8T",
                6 => "1/16",
                4 => "1/16T",
                3 => "1/32",
                2 => "1/48",
                1 => "1/96",
                _ => $"{mode.TicksPerSlot} ticks"
            };
        }

        public override string ToString() {
            return $"{Numerator}/{Denominator} | Compound={IsCompound}, Feel={Feel}, " +
                    $"BaseNoteTicks={BaseNoteTicks}, TicksPerBeat={TicksPerBeat}, BeatsPerBar={BeatsPerBar}, " +
                    $"TicksPerBar={TicksPerBar}, GroupingPerBeat={GroupingPerBeat}, " +
                    $"DisplayUnitTicks={DisplayUnitTicks}, DisplayUnitsPerBeat={DisplayUnitsPerBeat}, " +
                    $"DisplayUnitsPerBar={DisplayUnitsPerBar}, MajorLineEverySlots={MajorLineEverySlots}, " +
                    $"MinorLineEverySlots={MinorLineEverySlots}";
        }
    }
    public static class TimeSignatureHelper {

        /// <summary>
        /// Tick base for the whole grid: a quarter note is 96 ticks and an eighth is half that.
        /// </summary>
        public const int QuarterNoteTicks = 96;
        public const int EighthNoteTicks = 48;

        /// <summary>
        /// Example 7/8: base note 48 ticks, not compound, feel OddStraight, 7 beats of 48 ticks,
        /// bar 336, accents {2,2,3}. All seven slot sizes fit. The stored default name does not
        /// match any mode, so size 6, named Straight (8 slots/beat), becomes default, and major
        /// lines fall every 8 / 4 = 2 slots.
        /// </summary>
        public static TimeSignatureInfo GetInfo(int numerator, int denominator) {
            Validate(numerator, denominator);

            var baseNoteTicks = GetBaseNoteTicks(denominator);
            var isCompound = IsCompoundTime(numerator, denominator);
            var feel = GetFeel(numerator, denominator, isCompound);

            int ticksPerBeat;
            int beatsPerBar;
            int groupingPerBeat;

            // Compound meters beat on dotted base notes: 6/8 gives 48 × 3 = 144 ticks per beat and
            // 6 / 3 = 2 beats.
            if (isCompound) {
                ticksPerBeat = baseNoteTicks * 3;
                beatsPerBar = numerator / 3;
                groupingPerBeat = 3;
            }
            else {
                ticksPerBeat = baseNoteTicks;
                beatsPerBar = numerator;
                groupingPerBeat = 4;
            }

            // Bar length counts base notes rather than beats, so both branches give numerator ×
            // base ticks. As a result, DisplayUnitsPerBeat comes out as 3 in compound time and 1
            // otherwise.
            var ticksPerBar = baseNoteTicks * numerator;
            var displayUnitTicks = baseNoteTicks;
            var displayUnitsPerBeat = ticksPerBeat / displayUnitTicks;
            var displayUnitsPerBar = ticksPerBar / displayUnitTicks;

            var barAccentPattern = GetBarAccentPattern(numerator, denominator, isCompound);
            var supportedGridModes = BuildGridModes(ticksPerBeat, ticksPerBar,
                displayUnitTicks, groupingPerBeat, feel);

            // BuildGridModes either marks a default or throws, so First finds a match here.
            var defaultMode = supportedGridModes.First(x => x.IsDefault);
            var majorLineEverySlots = defaultMode.SlotsPerMajorGroup;
            var minorLineEverySlots = 1;

            return new TimeSignatureInfo {
                Numerator = numerator,
                Denominator = denominator,
                IsCompound = isCompound,
                Feel = feel,
                BaseNoteTicks = baseNoteTicks,
                TicksPerBeat = ticksPerBeat,
                BeatsPerBar = beatsPerBar,
                TicksPerBar = ticksPerBar,
                GroupingPerBeat = groupingPerBeat,
                DisplayUnitTicks = displayUnitTicks,
                DisplayUnitsPerBeat = displayUnitsPerBeat,
                DisplayUnitsPerBar = displayUnitsPerBar,
                MajorLineEverySlots = majorLineEverySlots,
                MinorLineEverySlots = minorLineEverySlots,
                BarAccentPattern = barAccentPattern,
                SupportedGridModes = supportedGridModes
            };
        }

        /// <summary>
        /// Only positive numerators over 4 or 8 pass. Anything else throws before any tick value is
        /// computed.
        /// </summary>
        private static void Validate(int numerator, int denominator) {
            if (numerator <= 0)
                throw new ArgumentOutOfRangeException(nameof(numerator), "Numerator must be > 0.");

            if (denominator != 4 && denominator != 8)
                throw new NotSupportedException(
                    $"Denominator {denominator} is not supported. Supported: 4 and 8.");
        }

        /// <summary>
        /// Its throw arm is not reached through GetInfo, because Validate has already rejected
        /// other denominators.
        /// </summary>
        private static int GetBaseNoteTicks(int denominator) {
            return denominator switch {
                4 => QuarterNoteTicks,
                8 => EighthNoteTicks,
                _ => throw new NotSupportedException($"Unsupported denominator: {denominator}")
            };
        }

        /// <summary>
        /// Requiring a numerator above 3 keeps 3/8 simple, while 15/8 also counts as compound.
        /// </summary>
        private static bool IsCompoundTime(int numerator, int denominator) {
            // Common compound meters: 6/8, 9/8, 12/8
            return denominator == 8 && numerator > 3 && numerator % 3 == 0;
        }

        /// <summary>
        /// Checks run in order. Compound meters give Triplet. Odd numerators over 8, including 3/8,
        /// give OddStraight. Odd numerators over 4 above 3, such as 5/4 and 7/4, also give
        /// OddStraight. 6/4 gives Hybrid. All others, such as 3/4 and 4/4, give Straight.
        /// </summary>
        private static RhythmFeel GetFeel(int numerator, int denominator, bool isCompound) {
            if (isCompound)
                return RhythmFeel.Triplet;

            var isOdd = numerator % 2 != 0;

            if (denominator == 8 && isOdd)
                return RhythmFeel.OddStraight;

            if (denominator == 4 && isOdd && numerator > 3)
                return RhythmFeel.OddStraight;

            if (numerator == 6 && denominator == 4)
                return RhythmFeel.Hybrid;

            return RhythmFeel.Straight;
        }

        /// <summary>
        /// Compound bars split into groups of 3, so 9/8 gives {3,3,3}. The listed odd meters get
        /// fixed groupings, and any other meter falls back to one group per base note, so 4/4 gives
        /// {1,1,1,1}.
        /// </summary>
        private static IReadOnlyList<int> GetBarAccentPattern(int numerator, int denominator, bool isCompound) {
            if (isCompound)
                return Enumerable.Repeat(3, numerator / 3).ToArray();

            // Return simple pulse-based fallback for other time signatures.
            return numerator switch {
                5 when denominator == 4 => new[] { 3, 2 },
                7 when denominator == 4 => new[] { 3, 2, 2 },
                5 when denominator == 8 => new[] { 2, 3 },
                7 when denominator == 8 => new[] { 2, 2, 3 },
                8 when denominator == 8 => new[] { 3, 3, 2 },
                10 when denominator == 8 => new[] { 3, 3, 2, 2 },
                11 when denominator == 8 => new[] { 3, 3, 3, 2 },
                13 when denominator == 8 => new[] { 3, 3, 3, 2, 2 },
                14 when denominator == 8 => new[] { 3, 3, 3, 3, 2 },
                15 when denominator == 8 => new[] { 3, 3, 3, 3, 3 },
                _ => Enumerable.Repeat(1, numerator).ToArray()
            };
        }


        /// <summary>
        /// Preference keys under which the chosen standard and triplet grid names are kept between
        /// runs.
        /// </summary>
        public static string DefaultGridModeStandardKey { get; } = "rhythm_editor_default_resolution_standard";
        public static string DefaultGridModeTripletKey { get; } = "rhythm_editor_default_resolution_triplet";

        /// <summary>
        /// Cached default grid names. They are filled from Preferences in BuildGridModes while null
        /// or empty, and replaced by PersistGridMode. Changing either one changes which mode later
        /// GetInfo calls mark as default.
        /// </summary>
        public static string? DefaultGridModeStandard { get; set; }
        public static string? DefaultGridModeTriplet { get; set; }

        /// <summary>
        /// Candidate slot sizes in ticks, coarsest first. The returned mode list keeps this order,
        /// and the default fallback relies on it to break ties.
        /// </summary>
        private static readonly int[] SupportedSlotTickSizes = new int[] {
            12, // 1/8
            8,  // 1/8T
            6,  // 1/16
            4,  // 1/16T
            3,  // 1/32
            2,  // 1/48
            1   // 1/96
        };

        /// <summary>
        /// Keeps every candidate size whose slots fit the display unit, beat and bar exactly and
        /// whose slots per beat split into the beat grouping, with 3 used for triplet sizes.
        /// Example in 6/8, with a beat of 144 ticks and grouping 3: size 8 gives 18 slots, 18 % 3 =
        /// 0, so it stays with major groups of 3.
        /// </summary>
        private static IReadOnlyList<GridMode> BuildGridModes(
            int ticksPerBeat, int ticksPerBar, int displayUnitTicks,
            int groupingPerBeat, RhythmFeel feel) {

            // Preferences is read only while the cached name is null or empty. If nothing was
            // stored, the given names are used.
            if (String.IsNullOrEmpty(DefaultGridModeStandard))
                DefaultGridModeStandard = Preferences.Default.Get<string>(DefaultGridModeStandardKey, "Straight (16 slots/beat)");
            
            if (String.IsNullOrEmpty(DefaultGridModeTriplet))
                DefaultGridModeTriplet = Preferences.Default.Get<string>(DefaultGridModeTripletKey, "Coarse (12 slots/beat)");

            var result = new List<GridMode>();

            foreach (var ticksPerSlot in SupportedSlotTickSizes) {
                // Each check keeps slot boundaries landing exactly on display units, beats and
                // bars. A size failing any of them gets no mode.
                if (displayUnitTicks % ticksPerSlot != 0)
                    continue;
                if (ticksPerBeat % ticksPerSlot != 0)
                    continue;
                if (ticksPerBar % ticksPerSlot != 0)
                    continue;

                var slotsPerDisplayUnit = displayUnitTicks / ticksPerSlot;
                var slotsPerBeat = ticksPerBeat / ticksPerSlot;
                var slotsPerBar = ticksPerBar / ticksPerSlot;

                // Triplet / ternary grids group their slots in threes.
                var isTripletGrid = ticksPerSlot == 8 || ticksPerSlot == 4;
                var ternaryGroupingPerBeat = isTripletGrid ? 3 : groupingPerBeat;

                // Only offer grids that the time signature can divide cleanly.
                // Otherwise the UI will show lines outside the real barline.
                if (slotsPerBeat % ternaryGroupingPerBeat != 0)
                    continue;

                // Straight grids split a beat into groupingPerBeat major groups, so 16 slots over
                // 4 gives groups of 4 slots. Triplet-size grids group in threes regardless of
                // meter.
                var slotsPerMajorGroup = isTripletGrid ? 3 : slotsPerBeat / groupingPerBeat;
                var majorGroupsPerBeat = slotsPerBeat / slotsPerMajorGroup;

                var name = GetGridModeName(ticksPerSlot, slotsPerBeat, feel);
                // A triplet feel may default only to a triplet-size grid, and other feels only to
                // a non-triplet one. The match uses the full name, which includes slots per beat.
                // So Straight (16 slots/beat) matches size 6 in 4/4, but not in 7/8, where size 6
                // is named Straight (8 slots/beat).
                var isDefault = feel == RhythmFeel.Triplet
                    ? isTripletGrid && name == DefaultGridModeTriplet
                    : !isTripletGrid && name == DefaultGridModeStandard;

                result.Add(new GridMode {
                    Name = name,
                    TicksPerSlot = ticksPerSlot,
                    IsTriplet = isTripletGrid,

                    SlotsPerDisplayUnit = slotsPerDisplayUnit,
                    SlotsPerBeat = slotsPerBeat,
                    SlotsPerBar = slotsPerBar,
                    MajorGroupsPerBeat = majorGroupsPerBeat,
                    SlotsPerMajorGroup = slotsPerMajorGroup,
                    IsDefault = isDefault
                });
            }

            // Guards the First calls in GetInfo and DefaultGridMode against an empty list.
            if (result.Count == 0)
                throw new InvalidOperationException("No valid grid modes could be produced for this time signature.");

            // Safety fallback: if no default was marked, choose the grid closest to 1/16,
            // and for triplet feels the grid closest to 1/8T.
            if (result.All(x => !x.IsDefault)) {
                // OrderBy is stable, so ties go to the size listed earlier. In 4/4, sizes 8 and 4
                // are both 4 ticks from 8 and 8 wins, though a triplet feel with an unmatched name
                // normally has size 8 itself at distance 0. In 7/8, size 6 is chosen at distance
                // 0.
                var best = feel == RhythmFeel.Triplet ? result.OrderBy(x => Math.Abs(x.TicksPerSlot - 8)).First() : result.OrderBy(x => Math.Abs(x.TicksPerSlot - 6)).First();

                // IsDefault is init-only, so every mode is rebuilt, and only the one with best's
                // tick size is marked.
                result = result.Select(x => new GridMode {
                    Name = x.Name,
                    TicksPerSlot = x.TicksPerSlot,
                    IsTriplet = x.IsTriplet,
                    SlotsPerDisplayUnit = x.SlotsPerDisplayUnit,
                    SlotsPerBeat = x.SlotsPerBeat,
                    SlotsPerBar = x.SlotsPerBar,
                    MajorGroupsPerBeat = x.MajorGroupsPerBeat,
                    SlotsPerMajorGroup = x.SlotsPerMajorGroup,
                    IsDefault = x.TicksPerSlot == best.TicksPerSlot
                }).ToList();
            }

            return result;
        }

        /// <summary>
        /// The name embeds slotsPerBeat, so the same slot size is named differently per meter. Size
        /// 8 reads Triplet only under a triplet feel and Coarse otherwise. Size 12 has no arm and
        /// gets the raw-tick form.
        /// </summary>
        private static string GetGridModeName(int ticksPerSlot, int slotsPerBeat, RhythmFeel feel) {
            return ticksPerSlot switch {
                6 => $"Straight ({slotsPerBeat} slots/beat)",
                8 => feel == RhythmFeel.Triplet ? $"Triplet ({slotsPerBeat} slots/beat)" : $"Coarse ({slotsPerBeat} slots/beat)",
                4 => $"Fine ({slotsPerBeat} slots/beat)",
                3 => $"Ultra ({slotsPerBeat} slots/beat)",
                2 => $"Ultra-Fine ({slotsPerBeat} slots/beat)",
                1 => $"Max ({slotsPerBeat} slots/beat)",
                _ => $"{ticksPerSlot} ticks ({slotsPerBeat} slots/beat)"
            };
        }

        /// <summary>
        /// Records the user's chosen grid resolution as the new default and
        /// persists it immediately so it survives app restart.
        /// Triplet modes update the triplet default; straight modes update the standard default.
        /// </summary>
        public static void PersistGridMode(GridMode mode) {
            // A null mode, or a name equal to the current default of its kind, returns without
            // writing anything.
            if (mode == null)
                return;

            if (mode.IsTriplet && !string.IsNullOrWhiteSpace(DefaultGridModeTriplet) && DefaultGridModeTriplet == mode.Name)
                return;

            if (!mode.IsTriplet && !string.IsNullOrWhiteSpace(DefaultGridModeStandard) && DefaultGridModeStandard == mode.Name)
                return;

            // The cache is updated before the write, so later GetInfo calls use the new default
            // even when the Preferences write throws and the exception is ignored.
            var key = mode.IsTriplet ? DefaultGridModeTripletKey : DefaultGridModeStandardKey;

            if (mode.IsTriplet)
                DefaultGridModeTriplet = mode.Name;
            else
                DefaultGridModeStandard = mode.Name;

            try {
                Preferences.Default.Set(key, mode.Name);
            }
            catch (Exception) {
            }
        }
    }
}
