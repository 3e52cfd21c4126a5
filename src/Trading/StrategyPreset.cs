/*
 * Builds one named strategy configuration and renders it as text. FromName starts from the field
 * defaults, which are the aiH() settings, and changes only the fields its branch names; any name
 * outside AllPresetNames throws. IsFrozenV1 checks for one exact combination of settings. Describe
 * writes a one-line summary, and BuildParameterRows lists the settings, fixed values and, when an
 * engine is given, three engine values as key and value pairs.
 */
using System.Collections.Generic;
using System.Globalization;

using VelneFenLib.MCEPro;

using Resources;

namespace Trading
{
    public sealed class StrategyPreset
    {
        /// <summary>
        /// Holds eleven names, and FromName accepts each one; aiH() leaves every default unchanged.
        /// </summary>
        public static readonly string[] AllPresetNames = new string[]
        {
            StringResources.aiH(),
            StringResources.aih(),
            StringResources.aiI(),
            StringResources.aii(),
            StringResources.aiJ(),
            StringResources.aij(),
            StringResources.aiK(),
            StringResources.aik(),
            StringResources.aiL(),
            StringResources.ail(),
            StringResources.aiM()
        };

        /// <summary>
        /// Both enums keep their zero value until a branch sets them. Only the aiJ() and aij()
        /// branches set SweepDefinition.
        /// </summary>
        public MpIzeZoneGeom ZoneGeometry;
        public MpIzeSweepDef SweepDefinition;
        public bool UseSession;
        public bool UseDistalWick;
        public bool RequireConfirmation;
        public bool RequireLateEntry;

        public static StrategyPreset Default()
        {
            // Gives the same settings as FromName(aiH()), since that branch only sets Name to its
            // own default.
            return new StrategyPreset();
        }

        public static StrategyPreset FromName(string name)
        {
            // Names are compared case-sensitively, and no branch changes RetraceRatio, so every
            // preset keeps 0.6.
            var preset = new StrategyPreset();
            preset.Name = name;
            if (name == StringResources.aih())
            {
                preset.ZoneGeometry = MpIzeZoneGeom.ORIGIN_CANDLE;
            }
            else if (name == StringResources.aiI())
            {
                preset.ZoneGeometry = MpIzeZoneGeom.ORIGIN_BODY_FARWICK;
            }
            else if (name == StringResources.aii())
            {
                preset.UseSession = true;
            }
            else if (name == StringResources.aiJ())
            {
                preset.SweepDefinition = MpIzeSweepDef.SESSION;
                preset.UseSession = true;
            }
            else if (name == StringResources.aij())
            {
                preset.SweepDefinition = MpIzeSweepDef.SWING15_OR_SESSION;
                preset.UseSession = true;
            }
            else if (name == StringResources.aiK())
            {
                preset.ZoneGeometry = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.UseDistalWick = true;
            }
            else if (name == StringResources.aik())
            {
                preset.ZoneGeometry = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.UseDistalWick = true;
                // The aik() and aiL() presets match aiK() except that each turns off one filter.
                preset.UseStructureFilter = false;
            }
            else if (name == StringResources.aiL())
            {
                preset.ZoneGeometry = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.UseDistalWick = true;
                preset.UseSweepFilter = false;
            }
            else if (name == StringResources.ail())
            {
                preset.UseDistalWick = true;
            }
            else if (name == StringResources.aiM())
            {
                preset.ZoneGeometry = MpIzeZoneGeom.BODY_PLUS_DISTAL_WICK;
                preset.UseDistalWick = true;
                preset.RequireConfirmation = true;
                preset.RequireLateEntry = true;
            }
            else if (name != StringResources.aiH())
            {
                throw new System.ArgumentException(StringResources.air() + name);
            }
            return preset;
        }

        /// <summary>
        /// Field initialisers run at construction wherever they sit in the class, so FromName
        /// starts from these values.
        /// </summary>
        public string Name = StringResources.aiH();
        public double RetraceRatio = 0.6;
        public bool UseSweepFilter = true, UseStructureFilter = true;

        public bool IsFrozenV1
        {
            get
            {
                // Requires the aiH() name, so any other preset fails. Whether Default() passes
                // depends on the two enums' zero values matching the required members.
                return Name == StringResources.aiH() && ZoneGeometry == MpIzeZoneGeom.UPSTREAM_CANDLE_BODY_EXCLUSIVE
                    && RetraceRatio == 0.6 && SweepDefinition == MpIzeSweepDef.BREAK_2_SWINGS_15M && !UseSession && !UseDistalWick
                    && UseSweepFilter && UseStructureFilter && !RequireConfirmation && !RequireLateEntry;
            }
        }

        public string Describe()
        {
            // Enums print by name, and RetraceRatio uses the Bq() format with invariant culture.
            string text = Name + StringResources.aiS() + ZoneGeometry + StringResources.ais()
                + RetraceRatio.ToString(StringResources.Bq(), CultureInfo.InvariantCulture)
                + StringResources.aiT() + SweepDefinition + (UseSession ? StringResources.aiU() : StringResources.ait());
            // The filter suffix appears only with UseDistalWick. Both filters give aiW(), sweep
            // only gives aiv(), and structure only or neither give aiV().
            if (UseDistalWick)
                text += StringResources.aiu() + (UseSweepFilter && UseStructureFilter ? StringResources.aiW()
                    : UseSweepFilter ? StringResources.aiv() : StringResources.aiV());
            if (RequireConfirmation)
                text += StringResources.aiw();
            if (RequireLateEntry)
                text += StringResources.aiX();
            return text;
        }

        public List<string[]> BuildParameterRows(App.Trading.Zones.ZoneEngine engine)
        {
            var culture = CultureInfo.InvariantCulture;
            var result = new List<string[]>();
            // Each row is a key and a value, 36 rows in fixed order. Doubles use the ajS() format;
            // ints, bools and enums go through Convert.ToString, so 14 prints as digits and true
            // prints as True.
            System.Action<string, object> add = (string key, object value) =>
                result.Add(new string[] { key, value is double number
                    ? number.ToString(StringResources.ajS(), culture) : System.Convert.ToString(value, culture) });
            add(StringResources.aJB(), Name);
            add(StringResources.aJb(), ZoneGeometry);
            add(StringResources.aJC(), RetraceRatio);
            add(StringResources.aJc(), SweepDefinition);
            add(StringResources.aJD(), UseSession);
            add(StringResources.aJd(), UseDistalWick);
            add(StringResources.aJE(), UseSweepFilter);
            add(StringResources.aJe(), UseStructureFilter);
            add(StringResources.aJF(), RequireConfirmation ? StringResources.aJG() : StringResources.aJf());
            // Joins aJh(), the number 30 and bB() into one string.
            add(StringResources.aJg(), RequireLateEntry
                ? StringResources.aJh() + 30 + StringResources.bB() : StringResources.aJH());
            add(StringResources.aJI(), 14);
            add(StringResources.aJi(), 0.8);
            add(StringResources.aJJ(), 3);
            add(StringResources.aJj(), 0.55);
            add(StringResources.aJK(), 0.6);
            add(StringResources.aJk(), 0.1);
            add(StringResources.aJL(), 0.08);
            add(StringResources.aJl(), 96);
            add(StringResources.aJM(), 480);
            // With a null engine, the three engine rows fall back to 2, 0.25 and 500.0.
            add(StringResources.aJm(), engine != null ? engine.MaxRetests : 2);
            add(StringResources.aJN(), 0.2);
            add(StringResources.aJn(), 5);
            add(StringResources.aJO(), 30);
            add(StringResources.aJo(), 30);
            add(StringResources.aJP(), 3);
            add(StringResources.aJp(), 0.6);
            add(StringResources.aJQ(), 0.6);
            add(StringResources.aJq(), 0.3);
            add(StringResources.aJR(), 2.0);
            add(StringResources.aJr(), 2);
            add(StringResources.ym(), engine != null ? engine.StopBufferRatio : 0.25);
            add(StringResources.aJS(), engine != null ? engine.RiskThreshold : 500.0);
            add(StringResources.aJs(), 20.0);
            add(StringResources.aJT(), 2.0);
            add(StringResources.aJu(), 3);
            return result;
        }
    }
}
