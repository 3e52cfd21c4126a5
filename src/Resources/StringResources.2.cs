/*
 * Returns strings by numeric id, ids 12309 through 12383 in order, each first read from Cache and,
 * only when that entry is null, produced by oaa. Every method passes oaa the same id it uses as
 * the Cache index, plus two more numbers. Those numbers form an unbroken chain: each call's second
 * argument equals the previous call's second plus its third. Because ?? is used, any non-null
 * Cache entry is returned as is and oaa is not called. The id in the method name, the Cache index
 * and oaa's first argument agree on every line.
 */
namespace Resources
{
    internal partial class StringResources
    {
        /// <summary>
        /// First in the run: Cache[12309] is checked, and only a null entry leads to oaa(12309,
        /// 633413, 10); the next method's second argument is 633413 + 10 = 633423.
        /// </summary>
        public static string GetString12309() { return Cache[12309] ?? oaa(12309, 633413, 10); }
        public static string GetString12310() { return Cache[12310] ?? oaa(12310, 633423, 23); }
        public static string GetString12311() { return Cache[12311] ?? oaa(12311, 633446, 55); }
        public static string GetString12312() { return Cache[12312] ?? oaa(12312, 633501, 13); }
        public static string GetString12313() { return Cache[12313] ?? oaa(12313, 633514, 17); }
        public static string GetString12314() { return Cache[12314] ?? oaa(12314, 633531, 25); }
        /// <summary>
        /// The third argument 141 carries the chain forward: 633556 + 141 = 633697, which is
        /// GetString12316's second argument.
        /// </summary>
        public static string GetString12315() { return Cache[12315] ?? oaa(12315, 633556, 141); }
        public static string GetString12316() { return Cache[12316] ?? oaa(12316, 633697, 14); }
        public static string GetString12317() { return Cache[12317] ?? oaa(12317, 633711, 12); }
        public static string GetString12318() { return Cache[12318] ?? oaa(12318, 633723, 48); }
        public static string GetString12319() { return Cache[12319] ?? oaa(12319, 633771, 62); }
        /// <summary>
        /// The smallest third argument here is 1, so the next call continues at 633833 + 1 =
        /// 633834.
        /// </summary>
        public static string GetString12320() { return Cache[12320] ?? oaa(12320, 633833, 1); }
        public static string GetString12321() { return Cache[12321] ?? oaa(12321, 633834, 3); }
        public static string GetString12322() { return Cache[12322] ?? oaa(12322, 633837, 3); }
        public static string GetString12323() { return Cache[12323] ?? oaa(12323, 633840, 4); }
        public static string GetString12324() { return Cache[12324] ?? oaa(12324, 633844, 3); }
        public static string GetString12325() { return Cache[12325] ?? oaa(12325, 633847, 3); }
        public static string GetString12326() { return Cache[12326] ?? oaa(12326, 633850, 4); }
        public static string GetString12327() { return Cache[12327] ?? oaa(12327, 633854, 3); }
        public static string GetString12328() { return Cache[12328] ?? oaa(12328, 633857, 25); }
        /// <summary>
        /// 633882 + 54 = 633936 gives GetString12330 its second argument.
        /// </summary>
        public static string GetString12329() { return Cache[12329] ?? oaa(12329, 633882, 54); }
        public static string GetString12330() { return Cache[12330] ?? oaa(12330, 633936, 16); }
        public static string GetString12331() { return Cache[12331] ?? oaa(12331, 633952, 16); }
        public static string GetString12332() { return Cache[12332] ?? oaa(12332, 633968, 24); }
        public static string GetString12333() { return Cache[12333] ?? oaa(12333, 633992, 9); }
        public static string GetString12334() { return Cache[12334] ?? oaa(12334, 634001, 48); }
        public static string GetString12335() { return Cache[12335] ?? oaa(12335, 634049, 21); }
        /// <summary>
        /// Adding 194 to 634070 gives 634264, where GetString12337 continues.
        /// </summary>
        public static string GetString12336() { return Cache[12336] ?? oaa(12336, 634070, 194); }
        public static string GetString12337() { return Cache[12337] ?? oaa(12337, 634264, 12); }
        public static string GetString12338() { return Cache[12338] ?? oaa(12338, 634276, 8); }
        public static string GetString12339() { return Cache[12339] ?? oaa(12339, 634284, 38); }
        public static string GetString12340() { return Cache[12340] ?? oaa(12340, 634322, 37); }
        public static string GetString12341() { return Cache[12341] ?? oaa(12341, 634359, 45); }
        public static string GetString12342() { return Cache[12342] ?? oaa(12342, 634404, 4); }
        /// <summary>
        /// 634408 + 99 = 634507 carries on into GetString12344.
        /// </summary>
        public static string GetString12343() { return Cache[12343] ?? oaa(12343, 634408, 99); }
        public static string GetString12344() { return Cache[12344] ?? oaa(12344, 634507, 39); }
        public static string GetString12345() { return Cache[12345] ?? oaa(12345, 634546, 15); }
        public static string GetString12346() { return Cache[12346] ?? oaa(12346, 634561, 10); }
        /// <summary>
        /// Adding 134 to 634571 gives 634705 for GetString12348.
        /// </summary>
        public static string GetString12347() { return Cache[12347] ?? oaa(12347, 634571, 134); }
        public static string GetString12348() { return Cache[12348] ?? oaa(12348, 634705, 23); }
        public static string GetString12349() { return Cache[12349] ?? oaa(12349, 634728, 10); }
        /// <summary>
        /// 634738 + 92 = 634830, the second argument of GetString12351.
        /// </summary>
        public static string GetString12350() { return Cache[12350] ?? oaa(12350, 634738, 92); }
        public static string GetString12351() { return Cache[12351] ?? oaa(12351, 634830, 5); }
        public static string GetString12352() { return Cache[12352] ?? oaa(12352, 634835, 4); }
        public static string GetString12353() { return Cache[12353] ?? oaa(12353, 634839, 9); }
        public static string GetString12354() { return Cache[12354] ?? oaa(12354, 634848, 9); }
        public static string GetString12355() { return Cache[12355] ?? oaa(12355, 634857, 6); }
        public static string GetString12356() { return Cache[12356] ?? oaa(12356, 634863, 17); }
        public static string GetString12357() { return Cache[12357] ?? oaa(12357, 634880, 14); }
        public static string GetString12358() { return Cache[12358] ?? oaa(12358, 634894, 16); }
        public static string GetString12359() { return Cache[12359] ?? oaa(12359, 634910, 10); }
        /// <summary>
        /// 634920 + 20 = 634940, where GetString12361 picks up.
        /// </summary>
        public static string GetString12360() { return Cache[12360] ?? oaa(12360, 634920, 20); }
        public static string GetString12361() { return Cache[12361] ?? oaa(12361, 634940, 19); }
        public static string GetString12362() { return Cache[12362] ?? oaa(12362, 634959, 13); }
        public static string GetString12363() { return Cache[12363] ?? oaa(12363, 634972, 25); }
        public static string GetString12364() { return Cache[12364] ?? oaa(12364, 634997, 17); }
        public static string GetString12365() { return Cache[12365] ?? oaa(12365, 635014, 14); }
        public static string GetString12366() { return Cache[12366] ?? oaa(12366, 635028, 13); }
        public static string GetString12367() { return Cache[12367] ?? oaa(12367, 635041, 14); }
        public static string GetString12368() { return Cache[12368] ?? oaa(12368, 635055, 13); }
        public static string GetString12369() { return Cache[12369] ?? oaa(12369, 635068, 17); }
        /// <summary>
        /// 635085 + 9 = 635094 carries into GetString12371.
        /// </summary>
        public static string GetString12370() { return Cache[12370] ?? oaa(12370, 635085, 9); }
        public static string GetString12371() { return Cache[12371] ?? oaa(12371, 635094, 11); }
        public static string GetString12372() { return Cache[12372] ?? oaa(12372, 635105, 24); }
        public static string GetString12373() { return Cache[12373] ?? oaa(12373, 635129, 12); }
        public static string GetString12374() { return Cache[12374] ?? oaa(12374, 635141, 13); }
        public static string GetString12375() { return Cache[12375] ?? oaa(12375, 635154, 24); }
        /// <summary>
        /// 635178 + 13 = 635191 continues in GetString12377.
        /// </summary>
        public static string GetString12376() { return Cache[12376] ?? oaa(12376, 635178, 13); }
        public static string GetString12377() { return Cache[12377] ?? oaa(12377, 635191, 11); }
        public static string GetString12378() { return Cache[12378] ?? oaa(12378, 635202, 10); }
        public static string GetString12379() { return Cache[12379] ?? oaa(12379, 635212, 16); }
        public static string GetString12380() { return Cache[12380] ?? oaa(12380, 635228, 13); }
        public static string GetString12381() { return Cache[12381] ?? oaa(12381, 635241, 23); }
        public static string GetString12382() { return Cache[12382] ?? oaa(12382, 635264, 10); }
        /// <summary>
        /// Last in the run and the largest third argument here: 635274 + 240 = 635514 ends the
        /// chain that began at 633413. Changing the id, the second number or the third number of
        /// any method breaks the second-plus-third link that every method shown here keeps with its
        /// neighbour.
        /// </summary>
        public static string GetString12383() { return Cache[12383] ?? oaa(12383, 635274, 240); }
    }
}
