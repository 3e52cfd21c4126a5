/*
 * Returns a fixed set of texts through 329 parameterless static accessors. Each accessor is tied
 * to one slot of the shared StringResources.Cache and to one call of StringResources.oaa. An
 * accessor first reads its slot and returns the value when it is non-null; only a null slot leads
 * to a call to oaa with the slot index, a start offset and a length. Slots run consecutively from
 * 11980 for GetCachedText001 to 12308 for GetCachedText329, so accessor N uses slot 11979 + N, and
 * the offset ranges sit end to end from 331205 up to 633396 + 17 = 633413. None of the accessors
 * writes to Cache, so whether a later call can skip oaa depends on what oaa or other code stores
 * in the slot.
 */
namespace Resources
{
	internal partial class StringResources
	{
		/// <summary>
		/// Slot 11980 and offset 331205 start the run that every later accessor counts up from:
		/// slots go up by one per method, and offsets go up by the previous call's length.
		/// </summary>
		public static string GetCachedText001()
		{
			// The ?? operator evaluates its right side only when Cache[11980] is null, so a filled
			// slot is returned with no call to oaa. The first argument repeats the slot index just
			// read, which ties the lookup and the fallback to the same slot.
			return StringResources.Cache[11980] ?? StringResources.oaa(11980, 331205, 21);
		}

		/// <summary>
		/// Method number and slot rise together. 002 reads 11981, one past 11980, and the same
		/// one-step increase holds for each accessor after it, through 329.
		/// </summary>
		public static string GetCachedText002()
		{
			// Offset 331226 is 331205 + 21, the previous accessor's offset plus its length, so the
			// two ranges meet with no gap and no overlap. Changing the 29 here would break that
			// link to the next offset, 331255.
			return StringResources.Cache[11981] ?? StringResources.oaa(11981, 331226, 29);
		}

		public static string GetCachedText003()
		{
			// The range starts at 331255 and is 39 long, so it ends at 331294, exactly where
			// GetCachedText004 begins.
			return StringResources.Cache[11982] ?? StringResources.oaa(11982, 331255, 39);
		}

		public static string GetCachedText004()
		{
			// With length 82 the range reaches 331294 + 82 = 331376, which is GetCachedText005's
			// offset. Slot 11983 is 11979 + 4, matching the method number.
			return StringResources.Cache[11983] ?? StringResources.oaa(11983, 331294, 82);
		}

		public static string GetCachedText005()
		{
			// Length 11 from 331376 ends at 331387, where GetCachedText006's range starts.
			return StringResources.Cache[11984] ?? StringResources.oaa(11984, 331376, 11);
		}

		/// <summary>
		/// Method 006 maps to slot 11979 + 6 = 11985. That slot is separate from every other
		/// accessor's, so caching one text never hides another.
		/// </summary>
		public static string GetCachedText006()
		{
			// At 514 this is the longest length in the opening run. It covers 331387 up to 331901,
			// and GetCachedText007 starts there.
			return StringResources.Cache[11985] ?? StringResources.oaa(11985, 331387, 514);
		}

		public static string GetCachedText007()
		{
			// 331901 + 40 = 331941 gives the next accessor's offset, keeping the chain unbroken.
			return StringResources.Cache[11986] ?? StringResources.oaa(11986, 331901, 40);
		}

		public static string GetCachedText008()
		{
			// Length 224 carries the range from 331941 to 332165, the value GetCachedText009
			// passes.
			return StringResources.Cache[11987] ?? StringResources.oaa(11987, 331941, 224);
		}

		public static string GetCachedText009()
		{
			// GetCachedText009 and GetCachedText010 both pass length 7. Their offsets (332165 and
			// 332172) and slots (11988 and 11989) still differ, so equal lengths do not make them
			// share a cached value.
			return StringResources.Cache[11988] ?? StringResources.oaa(11988, 332165, 7);
		}

		public static string GetCachedText010()
		{
			return StringResources.Cache[11989] ?? StringResources.oaa(11989, 332172, 7);
		}

		public static string GetCachedText011()
		{
			// 332179 + 31 = 332210, the offset used by GetCachedText012.
			return StringResources.Cache[11990] ?? StringResources.oaa(11990, 332179, 31);
		}

		public static string GetCachedText012()
		{
			// Length 108 takes the range from 332210 to 332318. The next call begins there, at
			// slot 11992.
			return StringResources.Cache[11991] ?? StringResources.oaa(11991, 332210, 108);
		}

		/// <summary>
		/// Two callers can reach a null slot at the same time. Both then evaluate the right side of
		/// ?? and both call oaa, because the accessor takes no lock between the read and the call.
		/// </summary>
		public static string GetCachedText013()
		{
			// When Cache[11992] is already set, the call with 332318 and 16 is skipped entirely,
			// so those constants matter only on the first, uncached path.
			return StringResources.Cache[11992] ?? StringResources.oaa(11992, 332318, 16);
		}

		public static string GetCachedText014()
		{
			return StringResources.Cache[11993] ?? StringResources.oaa(11993, 332334, 61);
		}

		public static string GetCachedText015()
		{
			return StringResources.Cache[11994] ?? StringResources.oaa(11994, 332395, 25);
		}

		public static string GetCachedText016()
		{
			return StringResources.Cache[11995] ?? StringResources.oaa(11995, 332420, 70);
		}

		public static string GetCachedText017()
		{
			return StringResources.Cache[11996] ?? StringResources.oaa(11996, 332490, 94);
		}

		public static string GetCachedText018()
		{
			return StringResources.Cache[11997] ?? StringResources.oaa(11997, 332584, 17);
		}

		public static string GetCachedText019()
		{
			// Offset 332601 plus length 36 gives 332637, the next accessor's starting point.
			return StringResources.Cache[11998] ?? StringResources.oaa(11998, 332601, 36);
		}

		public static string GetCachedText020()
		{
			return StringResources.Cache[11999] ?? StringResources.oaa(11999, 332637, 64);
		}

		/// <summary>
		/// GetCachedText021 reaches slot 12000, which is 11979 + 21. The pattern carries on
		/// unchanged past this round number.
		/// </summary>
		public static string GetCachedText021()
		{
			return StringResources.Cache[12000] ?? StringResources.oaa(12000, 332701, 13);
		}

		public static string GetCachedText022()
		{
			return StringResources.Cache[12001] ?? StringResources.oaa(12001, 332714, 34);
		}

		public static string GetCachedText023()
		{
			return StringResources.Cache[12002] ?? StringResources.oaa(12002, 332748, 22);
		}

		/// <summary>
		/// A short entry still occupies its own slot, 12003, and is resolved independently of its
		/// neighbours.
		/// </summary>
		public static string GetCachedText024()
		{
			// A length of 2 still advances the next offset by exactly 2, from 332770 to 332772.
			return StringResources.Cache[12003] ?? StringResources.oaa(12003, 332770, 2);
		}

		public static string GetCachedText025()
		{
			// Length 3 from 332772 ends at 332775, where GetCachedText026's range opens.
			return StringResources.Cache[12004] ?? StringResources.oaa(12004, 332772, 3);
		}

		public static string GetCachedText026()
		{
			return StringResources.Cache[12005] ?? StringResources.oaa(12005, 332775, 16);
		}

		public static string GetCachedText027()
		{
			return StringResources.Cache[12006] ?? StringResources.oaa(12006, 332791, 28);
		}

		public static string GetCachedText028()
		{
			return StringResources.Cache[12007] ?? StringResources.oaa(12007, 332819, 21);
		}

		public static string GetCachedText029()
		{
			return StringResources.Cache[12008] ?? StringResources.oaa(12008, 332840, 28);
		}

		public static string GetCachedText030()
		{
			return StringResources.Cache[12009] ?? StringResources.oaa(12009, 332868, 46);
		}

		public static string GetCachedText031()
		{
			return StringResources.Cache[12010] ?? StringResources.oaa(12010, 332914, 28);
		}

		public static string GetCachedText032()
		{
			return StringResources.Cache[12011] ?? StringResources.oaa(12011, 332942, 68);
		}

		public static string GetCachedText033()
		{
			return StringResources.Cache[12012] ?? StringResources.oaa(12012, 333010, 34);
		}

		/// <summary>
		/// Method 034 reads slot 11979 + 34 = 12013 and then falls back to oaa only if that slot is
		/// null.
		/// </summary>
		public static string GetCachedText034()
		{
			// 333044 + 105 = 333149. This is one of the longer ranges between the 514 entry and
			// the 148 entry further down.
			return StringResources.Cache[12013] ?? StringResources.oaa(12013, 333044, 105);
		}

		public static string GetCachedText035()
		{
			return StringResources.Cache[12014] ?? StringResources.oaa(12014, 333149, 29);
		}

		public static string GetCachedText036()
		{
			return StringResources.Cache[12015] ?? StringResources.oaa(12015, 333178, 8);
		}

		public static string GetCachedText037()
		{
			return StringResources.Cache[12016] ?? StringResources.oaa(12016, 333186, 24);
		}

		public static string GetCachedText038()
		{
			return StringResources.Cache[12017] ?? StringResources.oaa(12017, 333210, 8);
		}

		public static string GetCachedText039()
		{
			// Length 60 carries the range from 333218 to 333278.
			return StringResources.Cache[12018] ?? StringResources.oaa(12018, 333218, 60);
		}

		public static string GetCachedText040()
		{
			// This call also uses length 60, from 333278 to 333338. Consecutive equal lengths are
			// allowed and still yield ranges that do not overlap.
			return StringResources.Cache[12019] ?? StringResources.oaa(12019, 333278, 60);
		}

		public static string GetCachedText041()
		{
			return StringResources.Cache[12020] ?? StringResources.oaa(12020, 333338, 23);
		}

		public static string GetCachedText042()
		{
			return StringResources.Cache[12021] ?? StringResources.oaa(12021, 333361, 34);
		}

		public static string GetCachedText043()
		{
			return StringResources.Cache[12022] ?? StringResources.oaa(12022, 333395, 19);
		}

		public static string GetCachedText044()
		{
			return StringResources.Cache[12023] ?? StringResources.oaa(12023, 333414, 41);
		}

		public static string GetCachedText045()
		{
			return StringResources.Cache[12024] ?? StringResources.oaa(12024, 333455, 33);
		}

		public static string GetCachedText046()
		{
			return StringResources.Cache[12025] ?? StringResources.oaa(12025, 333488, 8);
		}

		public static string GetCachedText047()
		{
			return StringResources.Cache[12026] ?? StringResources.oaa(12026, 333496, 58);
		}

		public static string GetCachedText048()
		{
			return StringResources.Cache[12027] ?? StringResources.oaa(12027, 333554, 45);
		}

		public static string GetCachedText049()
		{
			return StringResources.Cache[12028] ?? StringResources.oaa(12028, 333599, 27);
		}

		/// <summary>
		/// Method 050 uses slot 12029, which is 11979 + 50.
		/// </summary>
		public static string GetCachedText050()
		{
			// 333626 + 10 = 333636, the offset GetCachedText051 passes.
			return StringResources.Cache[12029] ?? StringResources.oaa(12029, 333626, 10);
		}

		public static string GetCachedText051()
		{
			return StringResources.Cache[12030] ?? StringResources.oaa(12030, 333636, 26);
		}

		public static string GetCachedText052()
		{
			return StringResources.Cache[12031] ?? StringResources.oaa(12031, 333662, 34);
		}

		public static string GetCachedText053()
		{
			return StringResources.Cache[12032] ?? StringResources.oaa(12032, 333696, 11);
		}

		public static string GetCachedText054()
		{
			return StringResources.Cache[12033] ?? StringResources.oaa(12033, 333707, 20);
		}

		public static string GetCachedText055()
		{
			return StringResources.Cache[12034] ?? StringResources.oaa(12034, 333727, 19);
		}

		public static string GetCachedText056()
		{
			return StringResources.Cache[12035] ?? StringResources.oaa(12035, 333746, 32);
		}

		public static string GetCachedText057()
		{
			return StringResources.Cache[12036] ?? StringResources.oaa(12036, 333778, 24);
		}

		public static string GetCachedText058()
		{
			return StringResources.Cache[12037] ?? StringResources.oaa(12037, 333802, 14);
		}

		public static string GetCachedText059()
		{
			return StringResources.Cache[12038] ?? StringResources.oaa(12038, 333816, 13);
		}

		public static string GetCachedText060()
		{
			return StringResources.Cache[12039] ?? StringResources.oaa(12039, 333829, 26);
		}

		public static string GetCachedText061()
		{
			return StringResources.Cache[12040] ?? StringResources.oaa(12040, 333855, 15);
		}

		public static string GetCachedText062()
		{
			// The range 333870 to 333918 is 48 long. GetCachedText063 starts at 333918.
			return StringResources.Cache[12041] ?? StringResources.oaa(12041, 333870, 48);
		}

		public static string GetCachedText063()
		{
			return StringResources.Cache[12042] ?? StringResources.oaa(12042, 333918, 37);
		}

		public static string GetCachedText064()
		{
			return StringResources.Cache[12043] ?? StringResources.oaa(12043, 333955, 35);
		}

		public static string GetCachedText065()
		{
			return StringResources.Cache[12044] ?? StringResources.oaa(12044, 333990, 46);
		}

		public static string GetCachedText066()
		{
			return StringResources.Cache[12045] ?? StringResources.oaa(12045, 334036, 25);
		}

		public static string GetCachedText067()
		{
			return StringResources.Cache[12046] ?? StringResources.oaa(12046, 334061, 62);
		}

		/// <summary>
		/// Slot 12047 belongs only to this accessor. A value another accessor places in a different
		/// slot has no effect here.
		/// </summary>
		public static string GetCachedText068()
		{
			// Length 148 moves the chain from 334123 to 334271, the next call's offset.
			return StringResources.Cache[12047] ?? StringResources.oaa(12047, 334123, 148);
		}

		public static string GetCachedText069()
		{
			return StringResources.Cache[12048] ?? StringResources.oaa(12048, 334271, 19);
		}

		public static string GetCachedText070()
		{
			return StringResources.Cache[12049] ?? StringResources.oaa(12049, 334290, 9);
		}

		public static string GetCachedText071()
		{
			// 334299 + 87 = 334386, where GetCachedText072 begins.
			return StringResources.Cache[12050] ?? StringResources.oaa(12050, 334299, 87);
		}

		public static string GetCachedText072()
		{
			return StringResources.Cache[12051] ?? StringResources.oaa(12051, 334386, 37);
		}

		public static string GetCachedText073()
		{
			return StringResources.Cache[12052] ?? StringResources.oaa(12052, 334423, 69);
		}

		public static string GetCachedText074()
		{
			// A length of 3 from 334492 ends at 334495, so GetCachedText075 starts there.
			return StringResources.Cache[12053] ?? StringResources.oaa(12053, 334492, 3);
		}

		public static string GetCachedText075()
		{
			return StringResources.Cache[12054] ?? StringResources.oaa(12054, 334495, 66);
		}

		public static string GetCachedText076()
		{
			return StringResources.Cache[12055] ?? StringResources.oaa(12055, 334561, 45);
		}

		public static string GetCachedText077()
		{
			// 334606 + 4 = 334610, the offset of the following accessor.
			return StringResources.Cache[12056] ?? StringResources.oaa(12056, 334606, 4);
		}

		public static string GetCachedText078()
		{
			return StringResources.Cache[12057] ?? StringResources.oaa(12057, 334610, 67);
		}

		public static string GetCachedText079()
		{
			return StringResources.Cache[12058] ?? StringResources.oaa(12058, 334677, 13);
		}

		public static string GetCachedText080()
		{
			return StringResources.Cache[12059] ?? StringResources.oaa(12059, 334690, 16);
		}

		public static string GetCachedText081()
		{
			return StringResources.Cache[12060] ?? StringResources.oaa(12060, 334706, 7);
		}

		public static string GetCachedText082()
		{
			return StringResources.Cache[12061] ?? StringResources.oaa(12061, 334713, 19);
		}

		public static string GetCachedText083()
		{
			return StringResources.Cache[12062] ?? StringResources.oaa(12062, 334732, 7);
		}

		public static string GetCachedText084()
		{
			return StringResources.Cache[12063] ?? StringResources.oaa(12063, 334739, 13);
		}

		public static string GetCachedText085()
		{
			return StringResources.Cache[12064] ?? StringResources.oaa(12064, 334752, 7);
		}

		public static string GetCachedText086()
		{
			return StringResources.Cache[12065] ?? StringResources.oaa(12065, 334759, 14);
		}

		public static string GetCachedText087()
		{
			return StringResources.Cache[12066] ?? StringResources.oaa(12066, 334773, 15);
		}

		public static string GetCachedText088()
		{
			return StringResources.Cache[12067] ?? StringResources.oaa(12067, 334788, 16);
		}

		public static string GetCachedText089()
		{
			return StringResources.Cache[12068] ?? StringResources.oaa(12068, 334804, 9);
		}

		public static string GetCachedText090()
		{
			return StringResources.Cache[12069] ?? StringResources.oaa(12069, 334813, 18);
		}

		public static string GetCachedText091()
		{
			return StringResources.Cache[12070] ?? StringResources.oaa(12070, 334831, 15);
		}

		public static string GetCachedText092()
		{
			return StringResources.Cache[12071] ?? StringResources.oaa(12071, 334846, 14);
		}

		public static string GetCachedText093()
		{
			return StringResources.Cache[12072] ?? StringResources.oaa(12072, 334860, 8);
		}

		public static string GetCachedText094()
		{
			return StringResources.Cache[12073] ?? StringResources.oaa(12073, 334868, 8);
		}

		public static string GetCachedText095()
		{
			return StringResources.Cache[12074] ?? StringResources.oaa(12074, 334876, 7);
		}

		public static string GetCachedText096()
		{
			return StringResources.Cache[12075] ?? StringResources.oaa(12075, 334883, 28);
		}

		public static string GetCachedText097()
		{
			// Length 3 from 334911 reaches 334914, the offset GetCachedText098 uses.
			return StringResources.Cache[12076] ?? StringResources.oaa(12076, 334911, 3);
		}

		public static string GetCachedText098()
		{
			return StringResources.Cache[12077] ?? StringResources.oaa(12077, 334914, 32);
		}

		public static string GetCachedText099()
		{
			return StringResources.Cache[12078] ?? StringResources.oaa(12078, 334946, 5);
		}

		/// <summary>
		/// Method 100 maps to slot 11979 + 100 = 12079.
		/// </summary>
		public static string GetCachedText100()
		{
			// 334951 + 4 = 334955. GetCachedText101 continues from there.
			return StringResources.Cache[12079] ?? StringResources.oaa(12079, 334951, 4);
		}

		public static string GetCachedText101()
		{
			return StringResources.Cache[12080] ?? StringResources.oaa(12080, 334955, 6);
		}

		public static string GetCachedText102()
		{
			return StringResources.Cache[12081] ?? StringResources.oaa(12081, 334961, 33);
		}

		public static string GetCachedText103()
		{
			return StringResources.Cache[12082] ?? StringResources.oaa(12082, 334994, 6);
		}

		public static string GetCachedText104()
		{
			return StringResources.Cache[12083] ?? StringResources.oaa(12083, 335000, 13);
		}

		public static string GetCachedText105()
		{
			return StringResources.Cache[12084] ?? StringResources.oaa(12084, 335013, 21);
		}

		public static string GetCachedText106()
		{
			return StringResources.Cache[12085] ?? StringResources.oaa(12085, 335034, 32);
		}

		public static string GetCachedText107()
		{
			return StringResources.Cache[12086] ?? StringResources.oaa(12086, 335066, 7);
		}

		public static string GetCachedText108()
		{
			return StringResources.Cache[12087] ?? StringResources.oaa(12087, 335073, 17);
		}

		public static string GetCachedText109()
		{
			return StringResources.Cache[12088] ?? StringResources.oaa(12088, 335090, 37);
		}

		public static string GetCachedText110()
		{
			return StringResources.Cache[12089] ?? StringResources.oaa(12089, 335127, 8);
		}

		public static string GetCachedText111()
		{
			return StringResources.Cache[12090] ?? StringResources.oaa(12090, 335135, 6);
		}

		public static string GetCachedText112()
		{
			return StringResources.Cache[12091] ?? StringResources.oaa(12091, 335141, 8);
		}

		public static string GetCachedText113()
		{
			return StringResources.Cache[12092] ?? StringResources.oaa(12092, 335149, 9);
		}

		public static string GetCachedText114()
		{
			return StringResources.Cache[12093] ?? StringResources.oaa(12093, 335158, 21);
		}

		public static string GetCachedText115()
		{
			// Offset 335179 with length 68 ends at 335247, the next accessor's offset.
			return StringResources.Cache[12094] ?? StringResources.oaa(12094, 335179, 68);
		}

		public static string GetCachedText116()
		{
			return StringResources.Cache[12095] ?? StringResources.oaa(12095, 335247, 25);
		}

		public static string GetCachedText117()
		{
			return StringResources.Cache[12096] ?? StringResources.oaa(12096, 335272, 41);
		}

		public static string GetCachedText118()
		{
			// Length 2 from 335313 ends at 335315, the offset of GetCachedText119.
			return StringResources.Cache[12097] ?? StringResources.oaa(12097, 335313, 2);
		}

		public static string GetCachedText119()
		{
			return StringResources.Cache[12098] ?? StringResources.oaa(12098, 335315, 14);
		}

		public static string GetCachedText120()
		{
			return StringResources.Cache[12099] ?? StringResources.oaa(12099, 335329, 21);
		}

		public static string GetCachedText121()
		{
			return StringResources.Cache[12100] ?? StringResources.oaa(12100, 335350, 15);
		}

		public static string GetCachedText122()
		{
			return StringResources.Cache[12101] ?? StringResources.oaa(12101, 335365, 64);
		}

		public static string GetCachedText123()
		{
			return StringResources.Cache[12102] ?? StringResources.oaa(12102, 335429, 20);
		}

		public static string GetCachedText124()
		{
			return StringResources.Cache[12103] ?? StringResources.oaa(12103, 335449, 13);
		}

		public static string GetCachedText125()
		{
			// 335462 + 109 = 335571. This is the longest range between the 105 entry and the 148
			// entry.
			return StringResources.Cache[12104] ?? StringResources.oaa(12104, 335462, 109);
		}

		public static string GetCachedText126()
		{
			return StringResources.Cache[12105] ?? StringResources.oaa(12105, 335571, 21);
		}

		public static string GetCachedText127()
		{
			return StringResources.Cache[12106] ?? StringResources.oaa(12106, 335592, 8);
		}

		public static string GetCachedText128()
		{
			return StringResources.Cache[12107] ?? StringResources.oaa(12107, 335600, 13);
		}

		public static string GetCachedText129()
		{
			return StringResources.Cache[12108] ?? StringResources.oaa(12108, 335613, 17);
		}

		public static string GetCachedText130()
		{
			return StringResources.Cache[12109] ?? StringResources.oaa(12109, 335630, 35);
		}

		public static string GetCachedText131()
		{
			return StringResources.Cache[12110] ?? StringResources.oaa(12110, 335665, 13);
		}

		public static string GetCachedText132()
		{
			return StringResources.Cache[12111] ?? StringResources.oaa(12111, 335678, 20);
		}

		public static string GetCachedText133()
		{
			return StringResources.Cache[12112] ?? StringResources.oaa(12112, 335698, 24);
		}

		public static string GetCachedText134()
		{
			return StringResources.Cache[12113] ?? StringResources.oaa(12113, 335722, 23);
		}

		public static string GetCachedText135()
		{
			return StringResources.Cache[12114] ?? StringResources.oaa(12114, 335745, 18);
		}

		public static string GetCachedText136()
		{
			return StringResources.Cache[12115] ?? StringResources.oaa(12115, 335763, 14);
		}

		public static string GetCachedText137()
		{
			// Length 5 from 335777 ends at 335782, where GetCachedText138 begins.
			return StringResources.Cache[12116] ?? StringResources.oaa(12116, 335777, 5);
		}

		public static string GetCachedText138()
		{
			return StringResources.Cache[12117] ?? StringResources.oaa(12117, 335782, 12);
		}

		public static string GetCachedText139()
		{
			return StringResources.Cache[12118] ?? StringResources.oaa(12118, 335794, 45);
		}

		public static string GetCachedText140()
		{
			return StringResources.Cache[12119] ?? StringResources.oaa(12119, 335839, 12);
		}

		public static string GetCachedText141()
		{
			return StringResources.Cache[12120] ?? StringResources.oaa(12120, 335851, 15);
		}

		/// <summary>
		/// Each accessor's three numbers must stay together. Changing the slot, offset or length
		/// alone can return another slot's cached value or a text read from a different range.
		/// </summary>
		public static string GetCachedText142()
		{
			// Slot 12121 is 11979 + 142, and 335866 + 6 = 335872 is the next offset.
			return StringResources.Cache[12121] ?? StringResources.oaa(12121, 335866, 6);
		}

		public static string GetCachedText143()
		{
			return StringResources.Cache[12122] ?? StringResources.oaa(12122, 335872, 12);
		}

		public static string GetCachedText144()
		{
			return StringResources.Cache[12123] ?? StringResources.oaa(12123, 335884, 14);
		}

		public static string GetCachedText145()
		{
			return StringResources.Cache[12124] ?? StringResources.oaa(12124, 335898, 19);
		}

		public static string GetCachedText146()
		{
			return StringResources.Cache[12125] ?? StringResources.oaa(12125, 335917, 49);
		}

		public static string GetCachedText147()
		{
			return StringResources.Cache[12126] ?? StringResources.oaa(12126, 335966, 27);
		}

		public static string GetCachedText148()
		{
			return StringResources.Cache[12127] ?? StringResources.oaa(12127, 335993, 28);
		}

		public static string GetCachedText149()
		{
			// 336021 + 53 = 336074, the offset GetCachedText150 passes.
			return StringResources.Cache[12128] ?? StringResources.oaa(12128, 336021, 53);
		}

		public static string GetCachedText150()
		{
			return StringResources.Cache[12129] ?? StringResources.oaa(12129, 336074, 28);
		}

		public static string GetCachedText151()
		{
			return StringResources.Cache[12130] ?? StringResources.oaa(12130, 336102, 26);
		}

		public static string GetCachedText152()
		{
			return StringResources.Cache[12131] ?? StringResources.oaa(12131, 336128, 21);
		}

		public static string GetCachedText153()
		{
			// Length 61 from 336149 reaches 336210.
			return StringResources.Cache[12132] ?? StringResources.oaa(12132, 336149, 61);
		}

		public static string GetCachedText154()
		{
			return StringResources.Cache[12133] ?? StringResources.oaa(12133, 336210, 30);
		}

		public static string GetCachedText155()
		{
			return StringResources.Cache[12134] ?? StringResources.oaa(12134, 336240, 38);
		}

		public static string GetCachedText156()
		{
			return StringResources.Cache[12135] ?? StringResources.oaa(12135, 336278, 12);
		}

		public static string GetCachedText157()
		{
			return StringResources.Cache[12136] ?? StringResources.oaa(12136, 336290, 22);
		}

		public static string GetCachedText158()
		{
			return StringResources.Cache[12137] ?? StringResources.oaa(12137, 336312, 16);
		}

		public static string GetCachedText159()
		{
			return StringResources.Cache[12138] ?? StringResources.oaa(12138, 336328, 20);
		}

		public static string GetCachedText160()
		{
			return StringResources.Cache[12139] ?? StringResources.oaa(12139, 336348, 24);
		}

		public static string GetCachedText161()
		{
			return StringResources.Cache[12140] ?? StringResources.oaa(12140, 336372, 18);
		}

		public static string GetCachedText162()
		{
			return StringResources.Cache[12141] ?? StringResources.oaa(12141, 336390, 10);
		}

		public static string GetCachedText163()
		{
			return StringResources.Cache[12142] ?? StringResources.oaa(12142, 336400, 33);
		}

		public static string GetCachedText164()
		{
			return StringResources.Cache[12143] ?? StringResources.oaa(12143, 336433, 10);
		}

		public static string GetCachedText165()
		{
			return StringResources.Cache[12144] ?? StringResources.oaa(12144, 336443, 12);
		}

		public static string GetCachedText166()
		{
			return StringResources.Cache[12145] ?? StringResources.oaa(12145, 336455, 34);
		}

		public static string GetCachedText167()
		{
			// 336489 + 53 = 336542. The next call begins there, at slot 12147.
			return StringResources.Cache[12146] ?? StringResources.oaa(12146, 336489, 53);
		}

		public static string GetCachedText168()
		{
			return StringResources.Cache[12147] ?? StringResources.oaa(12147, 336542, 23);
		}

		public static string GetCachedText169()
		{
			return StringResources.Cache[12148] ?? StringResources.oaa(12148, 336565, 43);
		}

		public static string GetCachedText170()
		{
			return StringResources.Cache[12149] ?? StringResources.oaa(12149, 336608, 12);
		}

		public static string GetCachedText171()
		{
			return StringResources.Cache[12150] ?? StringResources.oaa(12150, 336620, 25);
		}

		public static string GetCachedText172()
		{
			return StringResources.Cache[12151] ?? StringResources.oaa(12151, 336645, 15);
		}

		public static string GetCachedText173()
		{
			// Length 4 from 336660 ends at 336664, the offset of GetCachedText174.
			return StringResources.Cache[12152] ?? StringResources.oaa(12152, 336660, 4);
		}

		public static string GetCachedText174()
		{
			return StringResources.Cache[12153] ?? StringResources.oaa(12153, 336664, 10);
		}

		public static string GetCachedText175()
		{
			return StringResources.Cache[12154] ?? StringResources.oaa(12154, 336674, 12);
		}

		public static string GetCachedText176()
		{
			return StringResources.Cache[12155] ?? StringResources.oaa(12155, 336686, 20);
		}

		public static string GetCachedText177()
		{
			return StringResources.Cache[12156] ?? StringResources.oaa(12156, 336706, 26);
		}

		public static string GetCachedText178()
		{
			return StringResources.Cache[12157] ?? StringResources.oaa(12157, 336732, 24);
		}

		public static string GetCachedText179()
		{
			return StringResources.Cache[12158] ?? StringResources.oaa(12158, 336756, 19);
		}

		public static string GetCachedText180()
		{
			return StringResources.Cache[12159] ?? StringResources.oaa(12159, 336775, 11);
		}

		public static string GetCachedText181()
		{
			return StringResources.Cache[12160] ?? StringResources.oaa(12160, 336786, 22);
		}

		public static string GetCachedText182()
		{
			return StringResources.Cache[12161] ?? StringResources.oaa(12161, 336808, 10);
		}

		public static string GetCachedText183()
		{
			return StringResources.Cache[12162] ?? StringResources.oaa(12162, 336818, 16);
		}

		public static string GetCachedText184()
		{
			return StringResources.Cache[12163] ?? StringResources.oaa(12163, 336834, 20);
		}

		public static string GetCachedText185()
		{
			return StringResources.Cache[12164] ?? StringResources.oaa(12164, 336854, 21);
		}

		public static string GetCachedText186()
		{
			return StringResources.Cache[12165] ?? StringResources.oaa(12165, 336875, 11);
		}

		public static string GetCachedText187()
		{
			return StringResources.Cache[12166] ?? StringResources.oaa(12166, 336886, 24);
		}

		public static string GetCachedText188()
		{
			return StringResources.Cache[12167] ?? StringResources.oaa(12167, 336910, 13);
		}

		public static string GetCachedText189()
		{
			return StringResources.Cache[12168] ?? StringResources.oaa(12168, 336923, 9);
		}

		public static string GetCachedText190()
		{
			return StringResources.Cache[12169] ?? StringResources.oaa(12169, 336932, 20);
		}

		public static string GetCachedText191()
		{
			return StringResources.Cache[12170] ?? StringResources.oaa(12170, 336952, 9);
		}

		public static string GetCachedText192()
		{
			return StringResources.Cache[12171] ?? StringResources.oaa(12171, 336961, 21);
		}

		public static string GetCachedText193()
		{
			return StringResources.Cache[12172] ?? StringResources.oaa(12172, 336982, 17);
		}

		public static string GetCachedText194()
		{
			return StringResources.Cache[12173] ?? StringResources.oaa(12173, 336999, 19);
		}

		public static string GetCachedText195()
		{
			return StringResources.Cache[12174] ?? StringResources.oaa(12174, 337018, 12);
		}

		public static string GetCachedText196()
		{
			return StringResources.Cache[12175] ?? StringResources.oaa(12175, 337030, 12);
		}

		public static string GetCachedText197()
		{
			return StringResources.Cache[12176] ?? StringResources.oaa(12176, 337042, 11);
		}

		public static string GetCachedText198()
		{
			return StringResources.Cache[12177] ?? StringResources.oaa(12177, 337053, 11);
		}

		public static string GetCachedText199()
		{
			return StringResources.Cache[12178] ?? StringResources.oaa(12178, 337064, 13);
		}

		/// <summary>
		/// Method 200 maps to slot 11979 + 200 = 12179. The accessor number and the slot still
		/// differ by exactly 11979.
		/// </summary>
		public static string GetCachedText200()
		{
			// 337077 + 15 = 337092, the offset of the following call.
			return StringResources.Cache[12179] ?? StringResources.oaa(12179, 337077, 15);
		}

		public static string GetCachedText201()
		{
			// The accessor returns whatever oaa returns without checking it. A null result reaches
			// the caller unchanged, and the ?? in the next call will find this slot still null
			// unless something else has filled it.
			return StringResources.Cache[12180] ?? StringResources.oaa(12180, 337092, 48);
		}

		public static string GetCachedText202()
		{
			return StringResources.Cache[12181] ?? StringResources.oaa(12181, 337140, 15);
		}

		public static string GetCachedText203()
		{
			return StringResources.Cache[12182] ?? StringResources.oaa(12182, 337155, 20);
		}

		public static string GetCachedText204()
		{
			// Length 1 is the smallest in the file. The range runs from 337175 to 337176.
			return StringResources.Cache[12183] ?? StringResources.oaa(12183, 337175, 1);
		}

		public static string GetCachedText205()
		{
			// The chain resumes right after the single-unit entry at 337176.
			return StringResources.Cache[12184] ?? StringResources.oaa(12184, 337176, 14);
		}

		public static string GetCachedText206()
		{
			return StringResources.Cache[12185] ?? StringResources.oaa(12185, 337190, 16);
		}

		public static string GetCachedText207()
		{
			return StringResources.Cache[12186] ?? StringResources.oaa(12186, 337206, 12);
		}

		public static string GetCachedText208()
		{
			return StringResources.Cache[12187] ?? StringResources.oaa(12187, 337218, 17);
		}

		public static string GetCachedText209()
		{
			return StringResources.Cache[12188] ?? StringResources.oaa(12188, 337235, 33);
		}

		public static string GetCachedText210()
		{
			return StringResources.Cache[12189] ?? StringResources.oaa(12189, 337268, 6);
		}

		public static string GetCachedText211()
		{
			return StringResources.Cache[12190] ?? StringResources.oaa(12190, 337274, 12);
		}

		public static string GetCachedText212()
		{
			return StringResources.Cache[12191] ?? StringResources.oaa(12191, 337286, 8);
		}

		public static string GetCachedText213()
		{
			return StringResources.Cache[12192] ?? StringResources.oaa(12192, 337294, 16);
		}

		public static string GetCachedText214()
		{
			return StringResources.Cache[12193] ?? StringResources.oaa(12193, 337310, 11);
		}

		public static string GetCachedText215()
		{
			return StringResources.Cache[12194] ?? StringResources.oaa(12194, 337321, 5);
		}

		public static string GetCachedText216()
		{
			return StringResources.Cache[12195] ?? StringResources.oaa(12195, 337326, 15);
		}

		public static string GetCachedText217()
		{
			return StringResources.Cache[12196] ?? StringResources.oaa(12196, 337341, 18);
		}

		public static string GetCachedText218()
		{
			return StringResources.Cache[12197] ?? StringResources.oaa(12197, 337359, 13);
		}

		public static string GetCachedText219()
		{
			return StringResources.Cache[12198] ?? StringResources.oaa(12198, 337372, 15);
		}

		public static string GetCachedText220()
		{
			return StringResources.Cache[12199] ?? StringResources.oaa(12199, 337387, 14);
		}

		public static string GetCachedText221()
		{
			return StringResources.Cache[12200] ?? StringResources.oaa(12200, 337401, 20);
		}

		public static string GetCachedText222()
		{
			return StringResources.Cache[12201] ?? StringResources.oaa(12201, 337421, 20);
		}

		public static string GetCachedText223()
		{
			// 337441 + 36 = 337477, the next accessor's offset.
			return StringResources.Cache[12202] ?? StringResources.oaa(12202, 337441, 36);
		}

		public static string GetCachedText224()
		{
			return StringResources.Cache[12203] ?? StringResources.oaa(12203, 337477, 18);
		}

		public static string GetCachedText225()
		{
			return StringResources.Cache[12204] ?? StringResources.oaa(12204, 337495, 41);
		}

		public static string GetCachedText226()
		{
			return StringResources.Cache[12205] ?? StringResources.oaa(12205, 337536, 5);
		}

		public static string GetCachedText227()
		{
			return StringResources.Cache[12206] ?? StringResources.oaa(12206, 337541, 12);
		}

		public static string GetCachedText228()
		{
			return StringResources.Cache[12207] ?? StringResources.oaa(12207, 337553, 11);
		}

		public static string GetCachedText229()
		{
			return StringResources.Cache[12208] ?? StringResources.oaa(12208, 337564, 10);
		}

		public static string GetCachedText230()
		{
			return StringResources.Cache[12209] ?? StringResources.oaa(12209, 337574, 25);
		}

		public static string GetCachedText231()
		{
			return StringResources.Cache[12210] ?? StringResources.oaa(12210, 337599, 10);
		}

		public static string GetCachedText232()
		{
			return StringResources.Cache[12211] ?? StringResources.oaa(12211, 337609, 8);
		}

		public static string GetCachedText233()
		{
			return StringResources.Cache[12212] ?? StringResources.oaa(12212, 337617, 29);
		}

		public static string GetCachedText234()
		{
			return StringResources.Cache[12213] ?? StringResources.oaa(12213, 337646, 9);
		}

		public static string GetCachedText235()
		{
			return StringResources.Cache[12214] ?? StringResources.oaa(12214, 337655, 21);
		}

		public static string GetCachedText236()
		{
			return StringResources.Cache[12215] ?? StringResources.oaa(12215, 337676, 9);
		}

		public static string GetCachedText237()
		{
			return StringResources.Cache[12216] ?? StringResources.oaa(12216, 337685, 12);
		}

		public static string GetCachedText238()
		{
			return StringResources.Cache[12217] ?? StringResources.oaa(12217, 337697, 12);
		}

		public static string GetCachedText239()
		{
			return StringResources.Cache[12218] ?? StringResources.oaa(12218, 337709, 15);
		}

		public static string GetCachedText240()
		{
			return StringResources.Cache[12219] ?? StringResources.oaa(12219, 337724, 17);
		}

		public static string GetCachedText241()
		{
			return StringResources.Cache[12220] ?? StringResources.oaa(12220, 337741, 33);
		}

		public static string GetCachedText242()
		{
			return StringResources.Cache[12221] ?? StringResources.oaa(12221, 337774, 22);
		}

		public static string GetCachedText243()
		{
			return StringResources.Cache[12222] ?? StringResources.oaa(12222, 337796, 19);
		}

		public static string GetCachedText244()
		{
			return StringResources.Cache[12223] ?? StringResources.oaa(12223, 337815, 33);
		}

		public static string GetCachedText245()
		{
			return StringResources.Cache[12224] ?? StringResources.oaa(12224, 337848, 21);
		}

		public static string GetCachedText246()
		{
			return StringResources.Cache[12225] ?? StringResources.oaa(12225, 337869, 20);
		}

		public static string GetCachedText247()
		{
			return StringResources.Cache[12226] ?? StringResources.oaa(12226, 337889, 22);
		}

		public static string GetCachedText248()
		{
			return StringResources.Cache[12227] ?? StringResources.oaa(12227, 337911, 32);
		}

		public static string GetCachedText249()
		{
			// Length 4 from 337943 ends at 337947.
			return StringResources.Cache[12228] ?? StringResources.oaa(12228, 337943, 4);
		}

		public static string GetCachedText250()
		{
			return StringResources.Cache[12229] ?? StringResources.oaa(12229, 337947, 8);
		}

		public static string GetCachedText251()
		{
			return StringResources.Cache[12230] ?? StringResources.oaa(12230, 337955, 8);
		}

		public static string GetCachedText252()
		{
			return StringResources.Cache[12231] ?? StringResources.oaa(12231, 337963, 7);
		}

		public static string GetCachedText253()
		{
			return StringResources.Cache[12232] ?? StringResources.oaa(12232, 337970, 7);
		}

		public static string GetCachedText254()
		{
			// 337977 + 3 = 337980, where GetCachedText255 starts.
			return StringResources.Cache[12233] ?? StringResources.oaa(12233, 337977, 3);
		}

		public static string GetCachedText255()
		{
			return StringResources.Cache[12234] ?? StringResources.oaa(12234, 337980, 27);
		}

		public static string GetCachedText256()
		{
			return StringResources.Cache[12235] ?? StringResources.oaa(12235, 338007, 26);
		}

		public static string GetCachedText257()
		{
			return StringResources.Cache[12236] ?? StringResources.oaa(12236, 338033, 46);
		}

		public static string GetCachedText258()
		{
			return StringResources.Cache[12237] ?? StringResources.oaa(12237, 338079, 23);
		}

		public static string GetCachedText259()
		{
			return StringResources.Cache[12238] ?? StringResources.oaa(12238, 338102, 15);
		}

		public static string GetCachedText260()
		{
			return StringResources.Cache[12239] ?? StringResources.oaa(12239, 338117, 32);
		}

		public static string GetCachedText261()
		{
			return StringResources.Cache[12240] ?? StringResources.oaa(12240, 338149, 14);
		}

		public static string GetCachedText262()
		{
			return StringResources.Cache[12241] ?? StringResources.oaa(12241, 338163, 22);
		}

		public static string GetCachedText263()
		{
			return StringResources.Cache[12242] ?? StringResources.oaa(12242, 338185, 12);
		}

		public static string GetCachedText264()
		{
			return StringResources.Cache[12243] ?? StringResources.oaa(12243, 338197, 26);
		}

		public static string GetCachedText265()
		{
			return StringResources.Cache[12244] ?? StringResources.oaa(12244, 338223, 15);
		}

		public static string GetCachedText266()
		{
			return StringResources.Cache[12245] ?? StringResources.oaa(12245, 338238, 30);
		}

		public static string GetCachedText267()
		{
			return StringResources.Cache[12246] ?? StringResources.oaa(12246, 338268, 18);
		}

		public static string GetCachedText268()
		{
			// Length 53 from 338286 ends at 338339.
			return StringResources.Cache[12247] ?? StringResources.oaa(12247, 338286, 53);
		}

		public static string GetCachedText269()
		{
			return StringResources.Cache[12248] ?? StringResources.oaa(12248, 338339, 3);
		}

		public static string GetCachedText270()
		{
			return StringResources.Cache[12249] ?? StringResources.oaa(12249, 338342, 7);
		}

		public static string GetCachedText271()
		{
			return StringResources.Cache[12250] ?? StringResources.oaa(12250, 338349, 13);
		}

		public static string GetCachedText272()
		{
			return StringResources.Cache[12251] ?? StringResources.oaa(12251, 338362, 17);
		}

		public static string GetCachedText273()
		{
			return StringResources.Cache[12252] ?? StringResources.oaa(12252, 338379, 6);
		}

		public static string GetCachedText274()
		{
			return StringResources.Cache[12253] ?? StringResources.oaa(12253, 338385, 17);
		}

		public static string GetCachedText275()
		{
			return StringResources.Cache[12254] ?? StringResources.oaa(12254, 338402, 12);
		}

		public static string GetCachedText276()
		{
			// Length 164 moves the offset from 338414 to 338578. It is the longest range between
			// the 224 entry near the top and the very large entry at GetCachedText306.
			return StringResources.Cache[12255] ?? StringResources.oaa(12255, 338414, 164);
		}

		public static string GetCachedText277()
		{
			return StringResources.Cache[12256] ?? StringResources.oaa(12256, 338578, 5);
		}

		public static string GetCachedText278()
		{
			return StringResources.Cache[12257] ?? StringResources.oaa(12257, 338583, 7);
		}

		public static string GetCachedText279()
		{
			return StringResources.Cache[12258] ?? StringResources.oaa(12258, 338590, 6);
		}

		public static string GetCachedText280()
		{
			return StringResources.Cache[12259] ?? StringResources.oaa(12259, 338596, 31);
		}

		public static string GetCachedText281()
		{
			return StringResources.Cache[12260] ?? StringResources.oaa(12260, 338627, 6);
		}

		public static string GetCachedText282()
		{
			return StringResources.Cache[12261] ?? StringResources.oaa(12261, 338633, 7);
		}

		public static string GetCachedText283()
		{
			return StringResources.Cache[12262] ?? StringResources.oaa(12262, 338640, 7);
		}

		public static string GetCachedText284()
		{
			return StringResources.Cache[12263] ?? StringResources.oaa(12263, 338647, 5);
		}

		public static string GetCachedText285()
		{
			return StringResources.Cache[12264] ?? StringResources.oaa(12264, 338652, 18);
		}

		public static string GetCachedText286()
		{
			return StringResources.Cache[12265] ?? StringResources.oaa(12265, 338670, 16);
		}

		public static string GetCachedText287()
		{
			return StringResources.Cache[12266] ?? StringResources.oaa(12266, 338686, 46);
		}

		public static string GetCachedText288()
		{
			return StringResources.Cache[12267] ?? StringResources.oaa(12267, 338732, 33);
		}

		public static string GetCachedText289()
		{
			return StringResources.Cache[12268] ?? StringResources.oaa(12268, 338765, 28);
		}

		public static string GetCachedText290()
		{
			return StringResources.Cache[12269] ?? StringResources.oaa(12269, 338793, 24);
		}

		public static string GetCachedText291()
		{
			return StringResources.Cache[12270] ?? StringResources.oaa(12270, 338817, 37);
		}

		public static string GetCachedText292()
		{
			// 338854 + 61 = 338915, the offset GetCachedText293 passes.
			return StringResources.Cache[12271] ?? StringResources.oaa(12271, 338854, 61);
		}

		public static string GetCachedText293()
		{
			return StringResources.Cache[12272] ?? StringResources.oaa(12272, 338915, 5);
		}

		public static string GetCachedText294()
		{
			return StringResources.Cache[12273] ?? StringResources.oaa(12273, 338920, 10);
		}

		public static string GetCachedText295()
		{
			return StringResources.Cache[12274] ?? StringResources.oaa(12274, 338930, 9);
		}

		public static string GetCachedText296()
		{
			// Length 48 from 338939 ends at 338987.
			return StringResources.Cache[12275] ?? StringResources.oaa(12275, 338939, 48);
		}

		public static string GetCachedText297()
		{
			// The same length, 48, from 338987 ends at 339035.
			return StringResources.Cache[12276] ?? StringResources.oaa(12276, 338987, 48);
		}

		public static string GetCachedText298()
		{
			// 339035 + 69 = 339104.
			return StringResources.Cache[12277] ?? StringResources.oaa(12277, 339035, 69);
		}

		public static string GetCachedText299()
		{
			return StringResources.Cache[12278] ?? StringResources.oaa(12278, 339104, 34);
		}

		public static string GetCachedText300()
		{
			return StringResources.Cache[12279] ?? StringResources.oaa(12279, 339138, 27);
		}

		public static string GetCachedText301()
		{
			return StringResources.Cache[12280] ?? StringResources.oaa(12280, 339165, 40);
		}

		public static string GetCachedText302()
		{
			// Length 94 from 339205 ends at 339299.
			return StringResources.Cache[12281] ?? StringResources.oaa(12281, 339205, 94);
		}

		public static string GetCachedText303()
		{
			return StringResources.Cache[12282] ?? StringResources.oaa(12282, 339299, 8);
		}

		public static string GetCachedText304()
		{
			return StringResources.Cache[12283] ?? StringResources.oaa(12283, 339307, 9);
		}

		public static string GetCachedText305()
		{
			// 339316 + 4 = 339320, the offset of GetCachedText306.
			return StringResources.Cache[12284] ?? StringResources.oaa(12284, 339316, 4);
		}

		/// <summary>
		/// Method 306 maps to slot 11979 + 306 = 12285. Its text is resolved through the same
		/// cache-then-oaa path as the short entries.
		/// </summary>
		public static string GetCachedText306()
		{
			// At 293548 this is by far the largest length passed here. It also creates the only
			// large jump in offsets.
			return StringResources.Cache[12285] ?? StringResources.oaa(12285, 339320, 293548);
		}

		public static string GetCachedText307()
		{
			// The offset 632868 equals 339320 + 293548, so the chain continues directly after the
			// very large range with no gap.
			return StringResources.Cache[12286] ?? StringResources.oaa(12286, 632868, 64);
		}

		public static string GetCachedText308()
		{
			return StringResources.Cache[12287] ?? StringResources.oaa(12287, 632932, 7);
		}

		public static string GetCachedText309()
		{
			return StringResources.Cache[12288] ?? StringResources.oaa(12288, 632939, 39);
		}

		public static string GetCachedText310()
		{
			return StringResources.Cache[12289] ?? StringResources.oaa(12289, 632978, 6);
		}

		public static string GetCachedText311()
		{
			// Length 80 from 632984 ends at 633064.
			return StringResources.Cache[12290] ?? StringResources.oaa(12290, 632984, 80);
		}

		public static string GetCachedText312()
		{
			return StringResources.Cache[12291] ?? StringResources.oaa(12291, 633064, 7);
		}

		public static string GetCachedText313()
		{
			return StringResources.Cache[12292] ?? StringResources.oaa(12292, 633071, 5);
		}

		public static string GetCachedText314()
		{
			return StringResources.Cache[12293] ?? StringResources.oaa(12293, 633076, 46);
		}

		public static string GetCachedText315()
		{
			return StringResources.Cache[12294] ?? StringResources.oaa(12294, 633122, 25);
		}

		public static string GetCachedText316()
		{
			return StringResources.Cache[12295] ?? StringResources.oaa(12295, 633147, 10);
		}

		public static string GetCachedText317()
		{
			return StringResources.Cache[12296] ?? StringResources.oaa(12296, 633157, 9);
		}

		public static string GetCachedText318()
		{
			return StringResources.Cache[12297] ?? StringResources.oaa(12297, 633166, 9);
		}

		public static string GetCachedText319()
		{
			return StringResources.Cache[12298] ?? StringResources.oaa(12298, 633175, 12);
		}

		public static string GetCachedText320()
		{
			// 633187 + 19 = 633206, the offset GetCachedText321 uses.
			return StringResources.Cache[12299] ?? StringResources.oaa(12299, 633187, 19);
		}

		public static string GetCachedText321()
		{
			return StringResources.Cache[12300] ?? StringResources.oaa(12300, 633206, 32);
		}

		public static string GetCachedText322()
		{
			return StringResources.Cache[12301] ?? StringResources.oaa(12301, 633238, 16);
		}

		public static string GetCachedText323()
		{
			return StringResources.Cache[12302] ?? StringResources.oaa(12302, 633254, 31);
		}

		public static string GetCachedText324()
		{
			return StringResources.Cache[12303] ?? StringResources.oaa(12303, 633285, 30);
		}

		public static string GetCachedText325()
		{
			return StringResources.Cache[12304] ?? StringResources.oaa(12304, 633315, 33);
		}

		public static string GetCachedText326()
		{
			// Length 35 from 633348 ends at 633383.
			return StringResources.Cache[12305] ?? StringResources.oaa(12305, 633348, 35);
		}

		public static string GetCachedText327()
		{
			return StringResources.Cache[12306] ?? StringResources.oaa(12306, 633383, 7);
		}

		public static string GetCachedText328()
		{
			return StringResources.Cache[12307] ?? StringResources.oaa(12307, 633390, 6);
		}

		/// <summary>
		/// Method 329 reads slot 11979 + 329 = 12308, the highest slot used here.
		/// </summary>
		public static string GetCachedText329()
		{
			// This range starts at 633396 and is 17 long, ending at 633413. No accessor here
			// continues past that point, so a new entry would follow on at slot 12309 and offset
			// 633413.
			return StringResources.Cache[12308] ?? StringResources.oaa(12308, 633396, 17);
		}
	}
}
