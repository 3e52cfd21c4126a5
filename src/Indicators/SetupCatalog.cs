/*
 * Holds a fixed catalog of setup definitions, plus the node tree that configures and describes a
 * setup built from them. SetupCatalog builds its group list once, during type initialization, by
 * passing each group's own items through CreateGroup, which adds shared context items and a
 * closing item; FindGroup then looks groups up by id. It also maps setup names to display labels
 * through an index table built on first use, maps names to their opposite side, and maps category
 * names to labels. ConfigNode holds either per-node values or child nodes. Its getters fall back
 * from stored values to the item with the same key in the node's catalog group, and Render turns a
 * tree into text using group titles and resolved labels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using StringResources = Resources.StringResources;

namespace Indicators
{
    // Catálogo de setups estándar.
    public static class SetupCatalog
    {
        /// <summary>
        /// As a const, this value is copied into any compiled code that reads it, so a change
        /// reaches that code only after it is rebuilt.
        /// </summary>
        public const string HeaderMarker = "SCSETUP 1";

        /// <summary>
        /// Compares against the names at positions 38 and 39 of KnownKeys, which MirrorValue
        /// returns unchanged; a null name matches neither and gives false.
        /// </summary>
        public static bool IsPlaceholder(string name) { return name == StringResources.bVw() || name == StringResources.bVX(); }

        /// <summary>
        /// Turns a setup name into its display label; a name not found in the table comes back as
        /// given.
        /// </summary>
        public static string ResolveLabel(string name)
        {
            string key;
            // Testing the assignment against null lets a null name skip the table, because
            // Dictionary lookups throw on a null key.
            if ((key = name) != null)
            {
                // The table is built on first use and kept in LookupTables.IndexMap30, so later
                // calls only do the lookup. Dictionary.Add throws on a repeated key, so every name
                // added below must differ from the others.
                if (LookupTables.IndexMap30 == null)
                {
                    // The capacity of 40 matches the 40 names added, numbered 0 to 39 in the same
                    // order as KnownKeys, so a name's position in KnownKeys equals its case number
                    // in the switch below.
                    Dictionary<string, int> map = new Dictionary<string, int>(40);
                    map.Add(StringResources.cW(), 0);
                    map.Add(StringResources.bVx(), 1);
                    map.Add(StringResources.bVY(), 2);
                    map.Add(StringResources.bVy(), 3);
                    map.Add(StringResources.bVZ(), 4);
                    map.Add(StringResources.bVz(), 5);
                    map.Add(StringResources.bvA(), 6);
                    map.Add(StringResources.aLc(), 7);
                    map.Add(StringResources.aLD(), 8);
                    map.Add(StringResources.bva(), 9);
                    map.Add(StringResources.bvB(), 10);
                    map.Add(StringResources.bvb(), 11);
                    map.Add(StringResources.bvC(), 12);
                    map.Add(StringResources.StringAt6088(), 13);
                    map.Add(StringResources.StringAt6089(), 14);
                    map.Add(StringResources.bvc(), 15);
                    map.Add(StringResources.bvD(), 16);
                    map.Add(StringResources.bvd(), 17);
                    map.Add(StringResources.bvE(), 18);
                    map.Add(StringResources.bve(), 19);
                    map.Add(StringResources.bvF(), 20);
                    map.Add(StringResources.bvf(), 21);
                    map.Add(StringResources.bvG(), 22);
                    map.Add(StringResources.aAZ(), 23);
                    map.Add(StringResources.bvg(), 24);
                    map.Add(StringResources.bvH(), 25);
                    map.Add(StringResources.bvh(), 26);
                    map.Add(StringResources.bvI(), 27);
                    map.Add(StringResources.tu(), 28);
                    map.Add(StringResources.bvi(), 29);
                    map.Add(StringResources.bvJ(), 30);
                    map.Add(StringResources.hv(), 31);
                    map.Add(StringResources.bFl(), 32);
                    map.Add(StringResources.bFM(), 33);
                    map.Add(StringResources.bvj(), 34);
                    map.Add(StringResources.bvK(), 35);
                    map.Add(StringResources.bvk(), 36);
                    map.Add(StringResources.bvL(), 37);
                    map.Add(StringResources.bVw(), 38);
                    map.Add(StringResources.bVX(), 39);
                    LookupTables.IndexMap30 = map;
                }
                int index;
                // The index selects the label in the switch. For example, the name at
                // KnownKeys[38] gets index 38 and returns bWE(), while cW() gets index 0 and
                // returns itself.
                if (LookupTables.IndexMap30.TryGetValue(key, out index))
                {
                    switch (index)
                    {
                        case 0: return StringResources.cW();
                        case 1: return StringResources.bvl();
                        case 2: return StringResources.bvM();
                        case 3: return StringResources.bvm();
                        case 4: return StringResources.bvN();
                        case 5: return StringResources.bvn();
                        case 6: return StringResources.bvO();
                        case 7: return StringResources.bvo();
                        case 8: return StringResources.bvP();
                        case 9: return StringResources.bvp();
                        case 10: return StringResources.bvQ();
                        case 11: return StringResources.bvq();
                        case 12: return StringResources.bvR();
                        case 13: return StringResources.bvr();
                        case 14: return StringResources.bvS();
                        case 15: return StringResources.bvs();
                        case 16: return StringResources.bvT();
                        case 17: return StringResources.bvt();
                        case 18: return StringResources.bvU();
                        case 19: return StringResources.bvu();
                        case 20: return StringResources.bvV();
                        case 21: return StringResources.bvv();
                        case 22: return StringResources.bvW();
                        case 23: return StringResources.bvw();
                        case 24: return StringResources.bvX();
                        case 25: return StringResources.bvx();
                        case 26: return StringResources.bvY();
                        case 27: return StringResources.bvy();
                        case 28: return StringResources.bvZ();
                        case 29: return StringResources.bvz();
                        case 30: return StringResources.bWA();
                        case 31: return StringResources.bWa();
                        case 32: return StringResources.bWB();
                        case 33: return StringResources.bWb();
                        case 34: return StringResources.bWC();
                        case 35: return StringResources.bWc();
                        case 36: return StringResources.bWD();
                        case 37: return StringResources.bWd();
                        case 38: return StringResources.bWE();
                        case 39: return StringResources.bWe();
                    }
                }
            }
            // Reached for null and for names missing from the table; every index the map can
            // produce, 0 to 39, has a case.
            return name;
        }

        // Lado opuesto de un setup.
        public static string MirrorValue(string name)
        {
            // Los setups sin espejo se devuelven tal cual.
            if (name == StringResources.tu() || name == StringResources.cW() || name == StringResources.bVz() || name == StringResources.bvA()
                || name == StringResources.aAZ() || name == StringResources.bva() || name == StringResources.bvC())
                return name;
            // IsPlaceholder brings in the two names at the end of KnownKeys, so those names also
            // keep their value.
            if (name == StringResources.hv() || name == StringResources.bvj() || name == StringResources.bvL() || IsPlaceholder(name))
                return name;
            // The fixed pairs are swapped both ways by exact match, and these checks run before
            // the suffix and prefix rules, so names in these three pairs never reach those rules.
            if (name == StringResources.bFl()) return StringResources.bFM();
            if (name == StringResources.bFM()) return StringResources.bFl();
            if (name == StringResources.bvK()) return StringResources.bvk();
            if (name == StringResources.bvk()) return StringResources.bvK();
            if (name == StringResources.bvi()) return StringResources.bvJ();
            if (name == StringResources.bvJ()) return StringResources.bvi();
            // Suffix rule: when the name ends in one marker, its last two characters are cut off
            // and the other marker is appended. The aLb() check runs first, so a name that matches
            // both markers is treated as ending in aLb().
            if (name.EndsWith(StringResources.aLb())) return name.Substring(0, name.Length - 2) + StringResources.aLC();
            if (name.EndsWith(StringResources.aLC())) return name.Substring(0, name.Length - 2) + StringResources.aLb();
            // These exact pairs come after the suffix rules, so they apply only to names that
            // neither suffix check caught.
            if (name == StringResources.aLc()) return StringResources.aLD();
            if (name == StringResources.aLD()) return StringResources.aLc();
            if (name == StringResources.bvB()) return StringResources.bvb();
            if (name == StringResources.bvb()) return StringResources.bvB();
            if (name == StringResources.StringAt6088()) return StringResources.StringAt6089();
            if (name == StringResources.StringAt6089()) return StringResources.StringAt6088();
            // Prefix rule: drops the first eight characters of the name and puts the other prefix
            // in front of the rest.
            if (name.StartsWith(StringResources.bWF())) return StringResources.bWf() + name.Substring(8);
            if (name.StartsWith(StringResources.bWf())) return StringResources.bWF() + name.Substring(8);
            // Any name that no rule matched is returned as given, so unknown names mirror to
            // themselves.
            return name;
        }

        /// <summary>
        /// Builds the level item that CreateGroup puts first in each group made with withContext.
        /// Its first argument, bQV(), is the same value Render passes to FindItem when it adds a
        /// resolved label to a leaf's text.
        /// </summary>
        private static GuardedItem CreateLevelItem(string level)
        {
            return new GuardedItem(StringResources.bQV(), StringResources.bWG(), VelneFenLib.Auto.ScUsPk.NIVEL, level, StringResources.bWg(), new string[] { });
        }

        /// <summary>
        /// Creates new item instances on each call, so every context group gets its own 13 objects
        /// instead of sharing them with other groups. For each OPC item here, the fourth argument
        /// is also the first entry of the array of choices, and the two-choice OPC items list the
        /// same two names in opposite order.
        /// </summary>
        private static GuardedItem[] ContextItems()
        {
            return new GuardedItem[] {
                new GuardedItem(StringResources.bWH(), StringResources.bWh(), VelneFenLib.Auto.ScUsPk.INT, 20, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWI(), StringResources.bWi(), VelneFenLib.Auto.ScUsPk.TF, StringResources.aWS(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.mH(), StringResources.bWJ(), VelneFenLib.Auto.ScUsPk.INT, 2, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWj(), StringResources.bWK(), VelneFenLib.Auto.ScUsPk.HORA, StringResources.aQh(), StringResources.bWk(), new string[] { }),
                new GuardedItem(StringResources.bWL(), StringResources.bWl(), VelneFenLib.Auto.ScUsPk.INT, 15, StringResources.bWM(), new string[] { }),
                new GuardedItem(StringResources.bWm(), StringResources.bWN(), VelneFenLib.Auto.ScUsPk.HORA, StringResources.bWn(), StringResources.bWO(), new string[] { }),
                new GuardedItem(StringResources.bWo(), StringResources.bWP(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bWp(), StringResources.B(), new string[] { StringResources.bWp(), StringResources.bWQ() }),
                new GuardedItem(StringResources.bWq(), StringResources.bWR(), VelneFenLib.Auto.ScUsPk.NUM, 0d, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWr(), StringResources.bWS(), VelneFenLib.Auto.ScUsPk.NUM, 2.7, StringResources.bWs(), new string[] { }),
                new GuardedItem(StringResources.bWT(), StringResources.bWt(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bWQ(), StringResources.bWU(), new string[] { StringResources.bWQ(), StringResources.bWp() }),
                new GuardedItem(StringResources.bWu(), StringResources.bWV(), VelneFenLib.Auto.ScUsPk.NUM, 70d, StringResources.bWv(), new string[] { }),
                new GuardedItem(StringResources.bWW(), StringResources.bWw(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.StringAt6213(), StringResources.bWX(), new string[] { StringResources.StringAt6213(), StringResources.bWx(), StringResources.bWY(), StringResources.bWy(), StringResources.km(), StringResources.bWZ(), StringResources.aDe(), StringResources.amU() }),
                new GuardedItem(StringResources.bWz(), StringResources.bwA(), VelneFenLib.Auto.ScUsPk.NUM, 61.8, StringResources.bwa(), new string[] { })
            };
        }

        /// <summary>
        /// Puts a group's items in a fixed order. With withContext it places the level item, then
        /// the group's own items, then the 13 context items, then one OPC item. Every group ends
        /// with an INT item built from BCh(). A context group with 2 own items therefore has 1 + 2
        /// + 13 + 1 + 1 = 18 items, while a group without context that has 3 own items has 4.
        /// </summary>
        private static GuardedItemGroup CreateGroup(string id, string title, string group, string note, bool withContext, params GuardedItem[] items)
        {
            List<GuardedItem> all = new List<GuardedItem>();
            // The level passed in is cW(), which ResolveLabel maps through case 0 back to itself.
            if (withContext) all.Add(CreateLevelItem(StringResources.cW()));
            all.AddRange(items);
            if (withContext) all.AddRange(ContextItems());
            // After its default Od(), this item's choices are the five names of TrackedKeys, in
            // the same order.
            if (withContext) all.Add(new GuardedItem(StringResources.bwB(), StringResources.bwb(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.Od(), StringResources.bwC(), new string[] { StringResources.Od(), StringResources.Br(), StringResources.bwc(), StringResources.aWS(), StringResources.bwD(), StringResources.bwd() }));
            // Added outside the withContext checks, so it is the last item of every group.
            all.Add(new GuardedItem(StringResources.BCh(), StringResources.bwE(), VelneFenLib.Auto.ScUsPk.INT, 0, StringResources.bwe(), new string[] { }));
            // The list is copied into an array, so the group receives an item set of fixed length.
            return new GuardedItemGroup(id, title, group, note, all.ToArray());
        }

        /// <summary>
        /// Scans Groups in order and returns the first group whose Id equals id, or null when none
        /// does. ConfigNode calls it with its GroupName to get titles and default values.
        /// </summary>
        public static GuardedItemGroup FindGroup(string id)
        {
            // NameFilter carries the wanted id into the predicate, because Find accepts only a
            // one-argument test; each call makes its own filter, so calls never overwrite each
            // other's target.
            SetupCatalog.NameFilter filter = new SetupCatalog.NameFilter();
            filter.TargetName = id;
            return Groups.Find(new Predicate<GuardedItemGroup>(filter.MatchesName));
        }

        /// <summary>
        /// Maps two names to their own labels and sends every other value, null included, to bwG().
        /// Of VariantKeys, the second and third entries have branches here; the first has no branch
        /// of its own.
        /// </summary>
        public static string PickLabelVariant(string name)
        {
            if (name == StringResources.bwF())
                return StringResources.bwH();
            if (name == StringResources.bwf())
                return StringResources.bwg();
            else
                return StringResources.bwG();
        }
        /// <summary>
        /// Checks the name against six category names in turn and returns the matching label, or
        /// bwM() for null and for any other name. These six are the last six entries of
        /// ReciprocalKeys, whose first entry, bxv(), has no branch of its own.
        /// </summary>
        public static string MapCategoryLabel(string name)
        {
            string key;
            if ((key = name) != null)
            {
                if (key == StringResources.bwh())
                    return StringResources.bwJ();
                if (key == StringResources.bwI())
                    return StringResources.bwj();
                if (key == StringResources.StringAt6213())
                    return StringResources.bwK();
                if (key == StringResources.aBL())
                    return StringResources.bwk();
                if (key == StringResources.bwi())
                    return StringResources.bwL();
                if (key == StringResources.qd())
                    return StringResources.bwl();
            }
            return StringResources.bwM();
        }

        /// <summary>
        /// Holds the same names, in the same order, as the choices of the OPC item that CreateGroup
        /// adds to context groups, leaving out that item's default Od().
        /// </summary>
        public static readonly string[] TrackedKeys = new string[] { StringResources.Br(), StringResources.bwc(), StringResources.aWS(), StringResources.bwD(), StringResources.bwd() };
        /// <summary>
        /// The 40 names that ResolveLabel maps, in table order, so KnownKeys[i] resolves through
        /// case i.
        /// </summary>
        public static readonly string[] KnownKeys = new string[] { StringResources.cW(), StringResources.bVx(), StringResources.bVY(), StringResources.bVy(), StringResources.bVZ(), StringResources.bVz(), StringResources.bvA(), StringResources.aLc(), StringResources.aLD(), StringResources.bva(), StringResources.bvB(), StringResources.bvb(), StringResources.bvC(), StringResources.StringAt6088(), StringResources.StringAt6089(), StringResources.bvc(), StringResources.bvD(), StringResources.bvd(), StringResources.bvE(), StringResources.bve(), StringResources.bvF(), StringResources.bvf(), StringResources.bvG(), StringResources.aAZ(), StringResources.bvg(), StringResources.bvH(), StringResources.bvh(), StringResources.bvI(), StringResources.tu(), StringResources.bvi(), StringResources.bvJ(), StringResources.hv(), StringResources.bFl(), StringResources.bFM(), StringResources.bvj(), StringResources.bvK(), StringResources.bvk(), StringResources.bvL(), StringResources.bVw(), StringResources.bVX() };
        /// <summary>
        /// Built once during type initialization and holds 17 groups: the first seven are made with
        /// withContext, the other ten without. The field is readonly, but the list itself can still
        /// be changed, and FindGroup sees any such change. If two groups shared an id, FindGroup
        /// would return only the earlier one.
        /// </summary>
        public static readonly List<GuardedItemGroup> Groups = new List<GuardedItemGroup>() {
            CreateGroup(StringResources.bwm(), StringResources.bwN(), StringResources.bwn(), StringResources.bwO(), true,
                new GuardedItem(StringResources.bwo(), StringResources.bwP(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bwp(), StringResources.B(), new string[] { StringResources.bwp(), StringResources.bwQ() }),
                new GuardedItem(StringResources.bwq(), StringResources.bwR(), VelneFenLib.Auto.ScUsPk.INT, 0, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bwr(), StringResources.bwS(), StringResources.bwn(), StringResources.bws(), true,
                new GuardedItem(StringResources.bwq(), StringResources.bwR(), VelneFenLib.Auto.ScUsPk.INT, 0, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bwT(), StringResources.bwt(), StringResources.bwn(), StringResources.bwU(), true,
                new GuardedItem(StringResources.bwu(), StringResources.bwV(), VelneFenLib.Auto.ScUsPk.INT, 2, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bwv(), StringResources.bwW(), StringResources.bwn(), StringResources.bww(), true,
                new GuardedItem(StringResources.bwu(), StringResources.bwX(), VelneFenLib.Auto.ScUsPk.INT, 2, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bwq(), StringResources.bwx(), VelneFenLib.Auto.ScUsPk.INT, 1, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.Qx(), StringResources.bwY(), StringResources.ch(), StringResources.bwy(), true,
                new GuardedItem(StringResources.bwZ(), StringResources.bwz(), VelneFenLib.Auto.ScUsPk.INT, 2, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.kB(), StringResources.bXA(), VelneFenLib.Auto.ScUsPk.INT, 0, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bXa(), StringResources.bXB(), StringResources.bwn(), StringResources.bXb(), true,
                new GuardedItem(StringResources.bwq(), StringResources.bwR(), VelneFenLib.Auto.ScUsPk.INT, 0, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bXC(), StringResources.bXc(), StringResources.bwn(), StringResources.bXD(), true,
                new GuardedItem(StringResources.bwo(), StringResources.bXd(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bXE(), StringResources.B(), new string[] { StringResources.bXE(), StringResources.bXe() }),
                new GuardedItem(StringResources.bXF(), StringResources.bXf(), VelneFenLib.Auto.ScUsPk.NUM, 20d, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bXG(), StringResources.bXg(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bwi(), StringResources.B(), new string[] { StringResources.bwi(), StringResources.aBL() })),
            CreateGroup(StringResources.bXH(), StringResources.bXh(), StringResources.bXI(), StringResources.bXi(), false,
                new GuardedItem(StringResources.bXJ(), StringResources.BZf(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.StringAt6100(), StringResources.B(), new string[] { StringResources.StringAt6100(), StringResources.bXj(), StringResources.bXK(), StringResources.bXk(), StringResources.bXL() }),
                new GuardedItem(StringResources.bXl(), StringResources.bXM(), VelneFenLib.Auto.ScUsPk.NUM, 50d, StringResources.bXm(), new string[] { }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.Br(), StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bXn(), StringResources.bXO(), StringResources.bXI(), StringResources.bXo(), false,
                new GuardedItem(StringResources.bwo(), StringResources.bXP(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bXe(), StringResources.B(), new string[] { StringResources.bXe(), StringResources.bXE() }),
                new GuardedItem(StringResources.bWq(), StringResources.bXp(), VelneFenLib.Auto.ScUsPk.NUM, 1.5, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bXG(), StringResources.bXg(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.aBL(), StringResources.B(), new string[] { StringResources.aBL(), StringResources.bwi() }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.Br(), StringResources.B(), new string[] { })),
            CreateGroup(StringResources.tR(), StringResources.bXQ(), StringResources.bXq(), StringResources.bXR(), false,
                new GuardedItem(StringResources.bXJ(), StringResources.BZf(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.sd(), StringResources.B(), new string[] { StringResources.ts(), StringResources.sd(), StringResources.Qy() }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.aWS(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.mH(), StringResources.bWJ(), VelneFenLib.Auto.ScUsPk.INT, 2, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.aoK(), StringResources.bXr(), StringResources.bXS(), StringResources.bXs(), false,
                new GuardedItem(StringResources.bXT(), StringResources.bXt(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.Ir(), StringResources.B(), new string[] { StringResources.bXU(), StringResources.Ir() }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.aWS(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bwZ(), StringResources.bXu(), VelneFenLib.Auto.ScUsPk.INT, 4, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bXV(), StringResources.bXv(), VelneFenLib.Auto.ScUsPk.INT, 30, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bXW(), StringResources.bXw(), StringResources.BpG(), StringResources.bXX(), false,
                new GuardedItem(StringResources.bXx(), StringResources.bXY(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bXy(), StringResources.B(), new string[] { StringResources.bXy(), StringResources.aBL(), StringResources.bXZ() }),
                new GuardedItem(StringResources.bWH(), StringResources.bXz(), VelneFenLib.Auto.ScUsPk.INT, 14, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.aWS(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bwo(), StringResources.bxA(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bXe(), StringResources.B(), new string[] { StringResources.bXe(), StringResources.bXE() }),
                new GuardedItem(StringResources.bWq(), StringResources.bXp(), VelneFenLib.Auto.ScUsPk.NUM, 50d, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bxa(), StringResources.bxB(), StringResources.BpG(), StringResources.bxb(), false,
                new GuardedItem(StringResources.bXJ(), StringResources.BZf(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bVz(), StringResources.B(), new string[] { StringResources.bVz(), StringResources.bvA() }),
                new GuardedItem(StringResources.bxC(), StringResources.bxc(), VelneFenLib.Auto.ScUsPk.INT, 9, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bxD(), StringResources.bxd(), VelneFenLib.Auto.ScUsPk.INT, 21, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.aWS(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bXT(), StringResources.bXt(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bxE(), StringResources.B(), new string[] { StringResources.bxE(), StringResources.bxe() })),
            CreateGroup(StringResources.Vt(), StringResources.bxF(), StringResources.aAF(), StringResources.bxf(), false,
                new GuardedItem(StringResources.bxG(), StringResources.bxg(), VelneFenLib.Auto.ScUsPk.NUM, 1.5, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWH(), StringResources.bxH(), VelneFenLib.Auto.ScUsPk.INT, 20, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.Br(), StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bxh(), StringResources.bxI(), StringResources.bxi(), StringResources.bxJ(), false,
                new GuardedItem(StringResources.bxj(), StringResources.bxK(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.amU(), StringResources.B(), new string[] { StringResources.amU(), StringResources.km(), StringResources.bWZ(), StringResources.aDe() }),
                new GuardedItem(StringResources.bwo(), StringResources.bXP(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bXE(), StringResources.B(), new string[] { StringResources.bXE(), StringResources.bXe() }),
                new GuardedItem(StringResources.bJK(), StringResources.aAe(), VelneFenLib.Auto.ScUsPk.INT, 200, StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWj(), StringResources.bxk(), VelneFenLib.Auto.ScUsPk.HORA, StringResources.aQh(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWL(), StringResources.bxL(), VelneFenLib.Auto.ScUsPk.INT, 15, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.bxl(), StringResources.bxM(), StringResources.bxm(), StringResources.bxN(), false,
                new GuardedItem(StringResources.bXT(), StringResources.bXt(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.Ir(), StringResources.B(), new string[] { StringResources.bxn(), StringResources.Ir(), StringResources.bpJ(), StringResources.KJ() }),
                new GuardedItem(StringResources.cx(), StringResources.bxO(), VelneFenLib.Auto.ScUsPk.OPC, StringResources.bxo(), StringResources.B(), new string[] { StringResources.bxo(), StringResources.bWx() }),
                new GuardedItem(StringResources.bWI(), StringResources.bXN(), VelneFenLib.Auto.ScUsPk.TF, StringResources.aWS(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bxP(), StringResources.bxp(), VelneFenLib.Auto.ScUsPk.NUM, 2d, StringResources.bxQ(), new string[] { }),
                new GuardedItem(StringResources.bxq(), StringResources.bxR(), VelneFenLib.Auto.ScUsPk.INT, 3, StringResources.bxr(), new string[] { }),
                new GuardedItem(StringResources.bxS(), StringResources.bxs(), VelneFenLib.Auto.ScUsPk.INT, 0, StringResources.bxT(), new string[] { }),
                new GuardedItem(StringResources.bXV(), StringResources.bXv(), VelneFenLib.Auto.ScUsPk.INT, 300, StringResources.B(), new string[] { })),
            CreateGroup(StringResources.tk(), StringResources.bxt(), StringResources.bxU(), StringResources.bxu(), false,
                new GuardedItem(StringResources.bWj(), StringResources.bWK(), VelneFenLib.Auto.ScUsPk.HORA, StringResources.aQh(), StringResources.B(), new string[] { }),
                new GuardedItem(StringResources.bWm(), StringResources.bWN(), VelneFenLib.Auto.ScUsPk.HORA, StringResources.aZT(), StringResources.B(), new string[] { }))
        };
        public static readonly string[] VariantKeys = new string[] { StringResources.bxV(), StringResources.bwF(), StringResources.bwf() };
        public static readonly string[] ReciprocalKeys = new string[] { StringResources.bxv(), StringResources.bwh(), StringResources.bwI(), StringResources.StringAt6213(), StringResources.aBL(), StringResources.bwi(), StringResources.qd() };

        /// <summary>
        /// Shares qd() with ReciprocalKeys; MapCategoryLabel turns that name into bwl().
        /// </summary>
        public static readonly string[] TypeCodes = new string[] { StringResources.Ll(), StringResources.qd(), StringResources.Bo() };
        public static readonly string[] TimeKeys = new string[] { StringResources.bxW(), StringResources.BbT(), StringResources.Bbt() };
        public static readonly string[] ScaleKeys = new string[] { StringResources.bxw(), StringResources.Bbu(), StringResources.Cf(), StringResources.tY(), StringResources.BbV() };

        private sealed class NameFilter
        {
            public string TargetName;
            public NameFilter()
            {
            }

            public bool MatchesName(GuardedItemGroup group)
            {
                // Uses string ==, so the match is ordinal and case-sensitive.
                return group.Id == TargetName;
            }
        }
    }

    // Nodo de condición de un setup (hojas con parámetros o nodos anidados).
    public sealed class ConfigNode
    {
        public ConfigNode()
        {
        }

        /// <summary>
        /// Builds a leaf node of kind bxX(), tied to a catalog group, and reads kv as key, value,
        /// key, value. Each key is cast to string, so a key that is not a string throws
        /// InvalidCastException and a null key makes the dictionary throw. When a key repeats, its
        /// last value wins.
        /// </summary>
        public static ConfigNode CreateWithValues(string groupName, params object[] kv)
        {
            ConfigNode node = new ConfigNode();
            node.Kind = StringResources.bxX();
            node.GroupName = groupName;
            int index = 0;
            // Each step needs both members of a pair, so an odd trailing element is ignored: with
            // five arguments, pairs 0–1 and 2–3 are stored and index 4 ends the loop.
            while (index + 1 < kv.Length)
            {
                node.Values[(string)kv[index]] = kv[index + 1];
                index += 2;
            }
            return node;
        }

        /// <summary>
        /// Makes an inner node of the given kind. The children are added as references, not copies,
        /// so the caller still shares them.
        /// </summary>
        public static ConfigNode CreateWithChildren(string kind, params ConfigNode[] children)
        {
            ConfigNode node = new ConfigNode();
            node.Kind = kind;
            node.Children.AddRange(children);
            return node;
        }

        /// <summary>
        /// Finds a number in three steps: the node's own value, then the matching item of its
        /// catalog group, then fallback. A stored null counts as missing. With no stored value and
        /// a group item whose Payload is 20, the result is 20.0.
        /// </summary>
        public double GetNumber(string key, double fallback)
        {
            object value;
            if (!Values.TryGetValue(key, out value) || value == null)
            {
                // GroupName links the node to a catalog group by Id; an unknown name, or a group
                // without this key, leads to fallback.
                GuardedItemGroup group = SetupCatalog.FindGroup(GroupName);
                GuardedItem item = ((group != null) ? group.FindItem(key) : null);
                if (item == null || item.Payload == null)
                    return fallback;
                return Convert.ToDouble(item.Payload, CultureInfo.InvariantCulture);
            }
            try
            {
                // Stored strings are parsed with invariant culture, so "2.5" gives 2.5 whatever
                // the machine's culture.
                if (value is string)
                    return double.Parse((string)value, CultureInfo.InvariantCulture);
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Any failure while parsing or converting a stored value, such as "abc" or a
                // number too large for a double, returns fallback instead of throwing.
                return fallback;
            }
        }

        /// <summary>
        /// Uses the same lookup order as GetNumber but formats the result with invariant culture,
        /// so a stored 2.5 gives "2.5" on any machine.
        /// </summary>
        public string GetText(string key, string fallback)
        {
            object value;
            if (!Values.TryGetValue(key, out value) || value == null)
            {
                GuardedItemGroup group = SetupCatalog.FindGroup(GroupName);
                GuardedItem item = ((group != null) ? group.FindItem(key) : null);
                if (item == null || item.Payload == null)
                    return fallback;
                return Convert.ToString(item.Payload, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Children and Parent are cloned recursively, so the copy's tree can be edited without
        /// touching the original. Weights and Values are copied entry by entry, which gives new
        /// collections while each stored value object is still shared. Position is not copied and
        /// keeps its default of 0.
        /// </summary>
        public ConfigNode Clone()
        {
            ConfigNode copy = new ConfigNode();
            copy.Kind = Kind;
            copy.Scale = Scale;
            copy.GroupName = GroupName;
            copy.Margin = Margin;
            // Parent becomes a separate copied tree instead of pointing at the original parent.
            copy.Parent = Parent != null ? Parent.Clone() : null;
            foreach (int i in Weights)
                copy.Weights.Add(i);
            foreach (System.Collections.Generic.KeyValuePair<string, object> p in Values)
                copy.Values[p.Key] = p.Value;
            foreach (ConfigNode child in Children)
                copy.Children.Add(child.Clone());
            return copy;
        }

        /// <summary>
        /// Produces a node's text. A leaf shows its group's title, a node of kind bI() wraps its
        /// first child, and any other kind combines the rendered text of all its children.
        /// </summary>
        public string Render()
        {
            // For a leaf, uses the group's Title, or GroupName itself when no group has that id.
            // The resolved label is added only when the group has an item for bQV(), which
            // CreateGroup puts in every context group. The value comes from GetText, so a node
            // without its own value shows the catalog default passed through ResolveLabel.
            if (Kind == StringResources.bxX())
            {
                GuardedItemGroup group = SetupCatalog.FindGroup(GroupName);
                string str = group != null ? group.Title : GroupName;
                if (group != null && group.FindItem(StringResources.bQV()) != null)
                    str = str + StringResources.a() + SetupCatalog.ResolveLabel(this.GetText(StringResources.bQV(), StringResources.B()));
                return str;
            }
            // Only the first child is rendered; any further children are left out of the text.
            if (Kind == StringResources.bI())
                return StringResources.bxx() + (Children.Count > 0 ? Children[0].Render() : StringResources.B()) + StringResources.aN();

            System.Collections.Generic.List<string> arr = new System.Collections.Generic.List<string>();
            foreach (ConfigNode child in Children)
                arr.Add(child.Render());

            // Weights line up with Children by index, and only kind bxY() uses them. Index 0 never
            // gets a weight, and zero or negative weights are skipped. With three children and
            // Weights [5, 0, 2], only the third child gets its weight appended.
            if (Kind == StringResources.bxY())
                for (int i = 1; i < arr.Count && i < Weights.Count; i++)
                    if (Weights[i] > 0) arr[i] = arr[i] + StringResources.Bjt() + Weights[i] + StringResources.bB();

            // Joins the children with bxz() when the kind is bxy(), otherwise with bxZ(), and
            // wraps the result in Bwk() and aN().
            string op = StringResources.Bwk() + string.Join(Kind == StringResources.bxy() ? StringResources.bxz() : StringResources.bxZ(), arr.ToArray()) + StringResources.aN();
            // For kind bxY() the text is built another way: Scale comes first, the weighted
            // children are joined with Ee(), and Parent's text is appended only when Parent exists
            // and has at least one child.
            if (Kind == StringResources.bxY())
                op = StringResources.bYA() + Scale + StringResources.bYa() + string.Join(StringResources.Ee(), arr.ToArray())
                    + (Parent != null && Parent.Children.Count > 0 ? StringResources.bYB() + Parent.Render() : StringResources.B());
            return op;
        }

        /// <summary>
        /// A new node starts as a leaf, since Render and CreateWithValues treat bxX() as the leaf
        /// kind.
        /// </summary>
        public string Kind = StringResources.bxX();
        /// <summary>
        /// Used only by non-leaf kinds; a leaf returns its text before the children are read.
        /// </summary>
        public readonly System.Collections.Generic.List<ConfigNode> Children = new System.Collections.Generic.List<ConfigNode>();
        /// <summary>
        /// Written into the text of bxY() nodes; it stays 30 until set.
        /// </summary>
        public int Scale = 30;
        /// <summary>
        /// Matches Children by index for bxY() nodes; entries past Children.Count are never read.
        /// </summary>
        public readonly System.Collections.Generic.List<int> Weights = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Copied by Clone; Render does not include it in the text.
        /// </summary>
        public int Margin = 20;
        /// <summary>
        /// Must equal a group Id in SetupCatalog.Groups for catalog defaults and titles to be
        /// found. Otherwise the getters fall to fallback and a leaf renders GroupName itself.
        /// </summary>
        public string GroupName = StringResources.B();
        /// <summary>
        /// Holds this node's own values. A key missing here, or mapped to null, makes the getters
        /// read the catalog item instead.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, object> Values = new System.Collections.Generic.Dictionary<string, object>();
        internal int Position;
        /// <summary>
        /// Read only when rendering bxY() nodes, and Clone copies it as a separate tree.
        /// </summary>
        public ConfigNode Parent;
    }
}
