/*
 * Holds one entry-rule configuration as plain public fields. Create builds it with defaults, and
 * FromPreset builds it from a named preset by starting from defaults and overriding a few fields
 * for that name. Describe condenses the non-default settings into one summary string. ToRows
 * produces key/value string rows that mix the preset's own fields, fixed values and, when a
 * ZoneEngine is passed, that engine's retest, stop-buffer and risk settings. IsFrozenV1 checks
 * whether the instance still carries the baseline preset's name and core settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib.Auto;

namespace App.Trading.Zones
{
    public sealed class EntryPreset
    {
        /// <summary>
        /// The 21 names FromPreset accepts, each with its own branch there. FromPreset compares by
        /// string content, so the order of this array does not change which settings a name yields.
        /// </summary>
        public static readonly string[] PresetNames = {
            StringResources.aiH(), StringResources.aih(), StringResources.aiI(), StringResources.aii(),
            StringResources.aiJ(), StringResources.aij(), StringResources.aiK(), StringResources.aik(),
            StringResources.aiL(), StringResources.ail(), StringResources.aiM(), StringResources.aim(),
            StringResources.aiN(), StringResources.ain(), StringResources.aiO(), StringResources.aio(),
            StringResources.aiP(), StringResources.aip(), StringResources.aiQ(), StringResources.aiR(),
            StringResources.aiq()
        };

        /// <summary>
        /// Starts as the first preset name, so a fresh instance has exactly the fields FromPreset
        /// returns for that name.
        /// </summary>
        public string PresetName = StringResources.aiH();
        /// <summary>
        /// Stays at the enum's default value unless a preset sets it, and IsFrozenV1 counts that
        /// default as part of the baseline.
        /// </summary>
        public MpIzeZoneGeom GeomKind;
        /// <summary>
        /// The defaults 0.6 here and 0.3, 2.0 and 2 below are repeated as literals in Describe, and
        /// 0.6 also in IsFrozenV1. Those methods omit or flag values equal to the literals, so a
        /// changed default must be changed there as well.
        /// </summary>
        public double Threshold = 0.6;
        public MpIzeSweepDef SweepKind;
        public bool RequireSweep;
        public bool RequireDistal;
        public bool UseBos = true;
        public bool UseMss = true;
        public bool ConfirmedBos;
        public bool ConfirmedMss;
        public bool ExtraGateA;
        public bool ExtraGateB;
        public bool ExtraGateC;
        public double Ratio = 0.3;
        public double Multiplier = 2.0;
        public int Count = 2;

        /// <summary>
        /// Returns every field at its initializer value, the same settings FromPreset gives for the
        /// first preset name.
        /// </summary>
        public static EntryPreset Create()
        {
            return new EntryPreset();
        }

        /// <summary>
        /// Matches name against each preset with case-sensitive ordinal equality and returns a new
        /// instance with that preset's overrides. An unlisted name, including null, falls through
        /// to the ArgumentException, whose message has the name appended.
        /// </summary>
        public static EntryPreset FromPreset(string name)
        {
            var preset = new EntryPreset { PresetName = name };
            if (name == StringResources.aiH())
            {
                return preset;
            }
            if (name == StringResources.aih())
            {
                preset.GeomKind = MpIzeZoneGeom.ORIGIN_CANDLE;
                return preset;
            }
            if (name == StringResources.aiI())
            {
                preset.GeomKind = MpIzeZoneGeom.ORIGIN_BODY_FARWICK;
                return preset;
            }
            if (name == StringResources.aii())
            {
                preset.RequireSweep = true;
                return preset;
            }
            if (name == StringResources.aiJ())
            {
                preset.SweepKind = MpIzeSweepDef.SESSION;
                preset.RequireSweep = true;
                return preset;
            }
            if (name == StringResources.aij())
            {
                preset.SweepKind = MpIzeSweepDef.SWING15_OR_SESSION;
                preset.RequireSweep = true;
                return preset;
            }
            if (name == StringResources.aiK())
            {
                preset.GeomKind = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.RequireDistal = true;
                return preset;
            }
            if (name == StringResources.aik())
            {
                preset.GeomKind = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.RequireDistal = true;
                preset.UseMss = false;
                return preset;
            }
            if (name == StringResources.aiL())
            {
                preset.GeomKind = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.RequireDistal = true;
                preset.UseBos = false;
                return preset;
            }
            if (name == StringResources.ail())
            {
                preset.RequireDistal = true;
                return preset;
            }
            if (name == StringResources.aiM())
            {
                preset.GeomKind = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.RequireDistal = true;
                preset.ConfirmedBos = true;
                preset.ConfirmedMss = true;
                return preset;
            }
            // From here on, presets call ApplyConfirmedDistal first and then override. The order
            // matters: that call sets RequireDistal to true and would undo the false assigned
            // after it if run later.
            if (name == StringResources.aim())
            {
                ApplyConfirmedDistal(preset);
                preset.RequireDistal = false;
                return preset;
            }
            if (name == StringResources.aiN())
            {
                ApplyConfirmedDistal(preset);
                preset.Ratio = 0.5;
                return preset;
            }
            if (name == StringResources.ain())
            {
                ApplyConfirmedDistal(preset);
                preset.Multiplier = 1.5;
                return preset;
            }
            if (name == StringResources.aiO())
            {
                ApplyConfirmedDistal(preset);
                preset.Threshold = 0.9;
                return preset;
            }
            if (name == StringResources.aio())
            {
                ApplyConfirmedDistal(preset);
                preset.Count = 3;
                return preset;
            }
            if (name == StringResources.aiP())
            {
                ApplyConfirmedDistal(preset);
                preset.GeomKind = MpIzeZoneGeom.V1_ORIGIN_PLUS_LEG1;
                return preset;
            }
            if (name == StringResources.aip())
            {
                ApplyConfirmedDistal(preset);
                preset.RequireDistal = false;
                preset.Threshold = 0.9;
                return preset;
            }
            // The last three presets build on each other. This one uses threshold 0.9, ratio 0.5
            // and multiplier 1.5 without the distal requirement, the next adds extra gates B and
            // C, and the one after also adds gate A.
            if (name == StringResources.aiQ())
            {
                ApplyConfirmedDistal(preset);
                preset.RequireDistal = false;
                preset.Threshold = 0.9;
                preset.Ratio = 0.5;
                preset.Multiplier = 1.5;
                return preset;
            }
            if (name == StringResources.aiq())
            {
                ApplyConfirmedDistal(preset);
                preset.RequireDistal = false;
                preset.Threshold = 0.9;
                preset.Ratio = 0.5;
                preset.Multiplier = 1.5;
                preset.ExtraGateB = true;
                preset.ExtraGateC = true;
                return preset;
            }
            if (name == StringResources.aiR())
            {
                ApplyConfirmedDistal(preset);
                preset.RequireDistal = false;
                preset.Threshold = 0.9;
                preset.Ratio = 0.5;
                preset.Multiplier = 1.5;
                preset.ExtraGateB = true;
                preset.ExtraGateC = true;
                preset.ExtraGateA = true;
                return preset;
            }
            throw new ArgumentException(StringResources.air() + name);
        }

        /// <summary>
        /// Shared base for the confirmed presets: distal-wick body geometry, the distal requirement
        /// on, and BOS and MSS both in confirmed form.
        /// </summary>
        private static void ApplyConfirmedDistal(EntryPreset preset)
        {
            preset.GeomKind = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
            preset.RequireDistal = true;
            preset.ConfirmedBos = true;
            preset.ConfirmedMss = true;
        }

        /// <summary>
        /// Only the name, geometry, threshold, sweep kind and the sweep, distal, BOS and MSS flags
        /// are checked. Ratio, Multiplier, Count and the extra gates can differ and this still
        /// returns true.
        /// </summary>
        public bool IsFrozenV1
        {
            get
            {
                return PresetName == StringResources.aiH() && GeomKind == default(MpIzeZoneGeom)
                    && Threshold == 0.6 && SweepKind == default(MpIzeSweepDef)
                    && !RequireSweep && !RequireDistal && UseBos && UseMss
                    && !ConfirmedBos && !ConfirmedMss;
            }
        }

        /// <summary>
        /// Always includes name, geometry, threshold and sweep settings. It then appends a piece
        /// only for each option that is on or differs from its default, so a summary shows just
        /// what sets a preset apart.
        /// </summary>
        public string Describe()
        {
            string s = PresetName + StringResources.aiS() + GeomKind + StringResources.ais()
                + Threshold.ToString(StringResources.Bq(), CultureInfo.InvariantCulture)
                + StringResources.aiT() + SweepKind
                + (RequireSweep ? StringResources.aiU() : StringResources.ait());
            // With the distal requirement on, the suffix names which breaks count. One label
            // covers both BOS and MSS, another covers BOS only, and a third covers everything
            // else, which is MSS only or neither. For example, the preset that turns MSS off gets
            // the BOS-only label.
            if (RequireDistal)
            {
                s += StringResources.aiu() + (UseBos && UseMss
                    ? StringResources.aiW()
                    : UseBos ? StringResources.aiv() : StringResources.aiV());
            }
            if (ConfirmedBos)
            {
                s += StringResources.aiw();
            }
            if (ConfirmedMss)
            {
                s += StringResources.aiX();
            }
            // Ratio, Multiplier and Count appear only when they differ from 0.3, 2.0 and 2. For
            // example, a preset with Ratio 0.5 adds the ratio piece, while its Count of 2 adds
            // nothing.
            if (Ratio != 0.3)
            {
                s += StringResources.aix() + Ratio.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.aiY();
            }
            if (Multiplier != 2.0)
            {
                s += StringResources.aiy() + Multiplier.ToString(StringResources.Bq(), CultureInfo.InvariantCulture) + StringResources.Ll();
            }
            if (Count != 2)
            {
                s += StringResources.aiZ() + Count.ToString(CultureInfo.InvariantCulture);
            }
            if (ExtraGateA)
            {
                s += StringResources.aiz();
            }
            if (ExtraGateB)
            {
                s += StringResources.aJA();
            }
            if (ExtraGateC)
            {
                s += StringResources.aJa();
            }
            return s;
        }

        /// <summary>
        /// Returns 35 two-column rows in a fixed order, or 38 when any extra gate is on. Many rows
        /// carry fixed literals. Four come from engine when it is not null and fall back to fixed
        /// values when it is null, so null is accepted.
        /// </summary>
        public List<string[]> ToRows(ZoneEngine engine)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            var rows = new List<string[]>();
            // Appends one [key, value] row. Doubles use the resource format string with invariant
            // culture, and every other value, including ints and bools, goes through
            // Convert.ToString with invariant culture, so an int row and a double row are
            // formatted differently.
            Action<string, object> A = delegate(string K, object V)
            {
                rows.Add(new string[] { K, V is double
                    ? ((double)V).ToString(StringResources.ajS(), culture)
                    : Convert.ToString(V, culture) });
            };
            A(StringResources.aJB(), PresetName);
            A(StringResources.aJb(), GeomKind);
            A(StringResources.aJC(), Threshold);
            A(StringResources.aJc(), SweepKind);
            A(StringResources.aJD(), RequireSweep);
            A(StringResources.aJd(), RequireDistal);
            A(StringResources.aJE(), UseBos);
            A(StringResources.aJe(), UseMss);
            // These two rows hold a chosen label string rather than the bool. The MSS label also
            // embeds the number 30 between two resource strings.
            A(StringResources.aJF(), ConfirmedBos ? StringResources.aJG() : StringResources.aJf());
            A(StringResources.aJg(), ConfirmedMss
                ? StringResources.aJh() + 30 + StringResources.bB()
                : StringResources.aJH());
            A(StringResources.aJI(), 14);
            A(StringResources.aJi(), 0.8);
            A(StringResources.aJJ(), 3);
            A(StringResources.aJj(), 0.55);
            A(StringResources.aJK(), 0.6);
            A(StringResources.aJk(), 0.1);
            A(StringResources.aJL(), 0.08);
            A(StringResources.aJl(), 96);
            A(StringResources.aJM(), 480);
            A(StringResources.aJm(), engine != null ? engine.MaxRetests : 2);
            A(StringResources.aJN(), 0.2);
            A(StringResources.aJn(), 5);
            A(StringResources.aJO(), 30);
            A(StringResources.aJo(), 30);
            A(StringResources.aJP(), 3);
            A(StringResources.aJp(), 0.6);
            A(StringResources.aJQ(), 0.6);
            A(StringResources.aJq(), Ratio);
            A(StringResources.aJR(), Multiplier);
            A(StringResources.aJr(), 2);
            A(StringResources.ym(), engine != null ? engine.StopBufferRatio : 0.25);
            A(StringResources.aJS(), engine != null ? engine.RiskThreshold : 500.0);
            // Default tiers come either from a null engine or from an engine still at 20 and 2,
            // and they are written under one pair of keys. Any other tier values use a different
            // pair of keys, so the key itself shows whether the defaults are in force.
            if (engine == null || (engine.RiskTierOne == 20.0 && engine.RiskTierTwo == 2.0))
            {
                A(StringResources.aJs(), 20.0);
                A(StringResources.aJT(), 2.0);
            }
            else
            {
                A(StringResources.aJt(), engine.RiskTierOne);
                A(StringResources.aJU(), engine.RiskTierTwo);
            }
            A(StringResources.aJu(), 3);
            // All three gate rows are added together, and only when at least one gate is on, so
            // presets without gates keep 35 rows.
            if (ExtraGateA || ExtraGateB || ExtraGateC)
            {
                A(StringResources.aJV(), ExtraGateA);
                A(StringResources.aJv(), ExtraGateB);
                A(StringResources.aJW(), ExtraGateC);
            }
            return rows;
        }
    }
}
