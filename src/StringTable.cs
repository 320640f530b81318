/*
 * Serves a fixed set of text values. Each one is stored as a run of UTF-8 bytes inside one shared
 * byte array and becomes a string only when first requested. Each numbered getter pairs one cache
 * slot with an offset and a byte length in that array. On a miss the getter calls Decode, which
 * converts that byte range, stores the result in the slot and returns it, so later calls come
 * straight from the cache. Both arrays are shared static state and must be assigned before any
 * getter runs. The byte ranges run back to back with no gaps, each starting where the previous one
 * ends.
 */
namespace Photobooth;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
internal partial class StringTable
{
	/// <summary>
	/// Holds the UTF-8 bytes for every entry, laid end to end, and each getter reads only its own
	/// slice by offset and byte length. The slices cover bytes 0 up to 6192, where the last entry
	/// (offset 6175, 17 bytes) ends. The array therefore needs at least 6192 bytes, or the highest
	/// getters throw when they decode.
	/// </summary>
	internal static byte[] data;

	/// <summary>
	/// Has one slot per getter, indexed by the getter's number, and a null slot means that entry
	/// has not been decoded yet. The highest index used is 375, so the array must hold at least 376
	/// elements. It must be assigned before any getter is called, because each getter reads its
	/// slot before doing anything else.
	/// </summary>
	internal static string[] cache;

	/// <summary>
	/// Turns one byte range of data into a string, records it in the given cache slot and returns
	/// it. This way the calling getter's ?? expression gives the same value now and on every later
	/// call. The index must be the calling getter's own slot number; passing any other number would
	/// fill a different entry's slot with this text.
	/// </summary>
	private static string Decode(int index, int offset, int length)
	{
		// Offset and length count bytes, not characters, so a slice that holds multi-byte UTF-8
		// sequences yields a string shorter than its byte count. Encoding.UTF8 replaces malformed
		// sequences with U+FFFD instead of throwing. A null data array, or a range that runs past
		// its end, throws an argument exception here.
		string value = System.Text.Encoding.UTF8.GetString(data, offset, length);
		// Writing the result back is what lets later calls skip decoding, and GetString never
		// returns null, so the slot stays filled from then on. No lock guards this write. Two
		// threads that find the same slot empty can therefore both decode it, and each stores a
		// string equal to the other's.
		cache[index] = value;
		// Returns the string just decoded instead of reading the slot again.
		return value;
	}

	/// <summary>
	/// Every getter follows this pattern: if its slot is non-null it returns that string, otherwise
	/// it decodes its slice and caches it. Here the slice is 5 bytes from offset 0, so bytes 0 to
	/// 4. Only the first call pays for decoding; every later call is a single array read.
	/// </summary>
	public static string Get0()
		=> cache[0] ?? Decode(0, 0, 5);
	/// <summary>
	/// Slices are packed with no gaps. This one starts at 5, where the previous slice ended (0 +
	/// 5), and covers 7 bytes, so the next slice begins at 12.
	/// </summary>
	public static string Get1()
		=> cache[1] ?? Decode(1, 5, 7);

	/// <summary>
	/// Offset 12 plus length 4 gives 16, which is exactly where Get3 starts. If one length changes
	/// without shifting every later offset by the same amount, neighbouring entries will overlap or
	/// leave bytes unread.
	/// </summary>
	public static string Get2()
		=> cache[2] ?? Decode(2, 12, 4);
	public static string Get3()
		=> cache[3] ?? Decode(3, 16, 10);

	public static string Get4()
		=> cache[4] ?? Decode(4, 26, 8);
	public static string Get5()
		=> cache[5] ?? Decode(5, 34, 3);

	public static string Get6()
		=> cache[6] ?? Decode(6, 37, 8);
	public static string Get7()
		=> cache[7] ?? Decode(7, 45, 10);

	public static string Get8()
		=> cache[8] ?? Decode(8, 55, 5);
	public static string Get9()
		=> cache[9] ?? Decode(9, 60, 5);

	/// <summary>
	/// If cache has fewer than 11 elements, this read throws IndexOutOfRangeException before any
	/// decoding happens. The same is true for every getter whose number is at or beyond the array's
	/// length. If cache itself is null, the read throws NullReferenceException instead.
	/// </summary>
	public static string Get10()
		=> cache[10] ?? Decode(10, 65, 8);
	public static string Get11()
		=> cache[11] ?? Decode(11, 73, 2);

	/// <summary>
	/// This is a longer slice: 33 bytes from offset 75, ending at 108 where Get13 begins. The
	/// decoded string has 33 characters only if every one of those bytes is a single-byte UTF-8
	/// character.
	/// </summary>
	public static string Get12()
		=> cache[12] ?? Decode(12, 75, 33);
	public static string Get13()
		=> cache[13] ?? Decode(13, 108, 10);

	public static string Get14()
		=> cache[14] ?? Decode(14, 118, 15);
	public static string Get15()
		=> cache[15] ?? Decode(15, 133, 40);

	public static string Get16()
		=> cache[16] ?? Decode(16, 173, 10);
	public static string Get17()
		=> cache[17] ?? Decode(17, 183, 44);

	/// <summary>
	/// This entry has length zero. GetString returns an empty string for a zero-byte range, and
	/// that string is non-null, so after the first call the ?? check treats the slot as filled. The
	/// entry uses no bytes, so the next entry also starts at offset 227.
	/// </summary>
	public static string Get18()
		=> cache[18] ?? Decode(18, 227, 0);
	/// <summary>
	/// Starts at 227, the same offset as the zero-length Get18 before it. This follows the packing
	/// rule and is not an overlap, because Get18 reads no bytes.
	/// </summary>
	public static string Get19()
		=> cache[19] ?? Decode(19, 227, 4);

	public static string Get20()
		=> cache[20] ?? Decode(20, 231, 2);
	public static string Get21()
		=> cache[21] ?? Decode(21, 233, 2);

	public static string Get22()
		=> cache[22] ?? Decode(22, 235, 5);
	public static string Get23()
		=> cache[23] ?? Decode(23, 240, 4);

	public static string Get24()
		=> cache[24] ?? Decode(24, 244, 4);
	public static string Get25()
		=> cache[25] ?? Decode(25, 248, 4);

	public static string Get26()
		=> cache[26] ?? Decode(26, 252, 5);
	public static string Get27()
		=> cache[27] ?? Decode(27, 257, 6);

	public static string Get28()
		=> cache[28] ?? Decode(28, 263, 2);
	public static string Get29()
		=> cache[29] ?? Decode(29, 265, 2);

	public static string Get30()
		=> cache[30] ?? Decode(30, 267, 5);
	public static string Get31()
		=> cache[31] ?? Decode(31, 272, 7);

	public static string Get32()
		=> cache[32] ?? Decode(32, 279, 6);
	public static string Get33()
		=> cache[33] ?? Decode(33, 285, 11);

	public static string Get34()
		=> cache[34] ?? Decode(34, 296, 23);
	public static string Get35()
		=> cache[35] ?? Decode(35, 319, 18);

	public static string Get36()
		=> cache[36] ?? Decode(36, 337, 35);
	public static string Get37()
		=> cache[37] ?? Decode(37, 372, 22);

	public static string Get38()
		=> cache[38] ?? Decode(38, 394, 25);
	/// <summary>
	/// From this entry through Get58, every slice is two bytes long. The offsets therefore step by
	/// two, from 419 up to 457, and Get59 resumes at 459.
	/// </summary>
	public static string Get39()
		=> cache[39] ?? Decode(39, 419, 2);

	public static string Get40()
		=> cache[40] ?? Decode(40, 421, 2);
	public static string Get41()
		=> cache[41] ?? Decode(41, 423, 2);

	public static string Get42()
		=> cache[42] ?? Decode(42, 425, 2);
	public static string Get43()
		=> cache[43] ?? Decode(43, 427, 2);

	public static string Get44()
		=> cache[44] ?? Decode(44, 429, 2);
	public static string Get45()
		=> cache[45] ?? Decode(45, 431, 2);

	public static string Get46()
		=> cache[46] ?? Decode(46, 433, 2);
	public static string Get47()
		=> cache[47] ?? Decode(47, 435, 2);

	public static string Get48()
		=> cache[48] ?? Decode(48, 437, 2);
	public static string Get49()
		=> cache[49] ?? Decode(49, 439, 2);

	public static string Get50()
		=> cache[50] ?? Decode(50, 441, 2);
	public static string Get51()
		=> cache[51] ?? Decode(51, 443, 2);

	public static string Get52()
		=> cache[52] ?? Decode(52, 445, 2);
	public static string Get53()
		=> cache[53] ?? Decode(53, 447, 2);

	public static string Get54()
		=> cache[54] ?? Decode(54, 449, 2);
	public static string Get55()
		=> cache[55] ?? Decode(55, 451, 2);

	public static string Get56()
		=> cache[56] ?? Decode(56, 453, 2);
	public static string Get57()
		=> cache[57] ?? Decode(57, 455, 2);

	public static string Get58()
		=> cache[58] ?? Decode(58, 457, 2);
	/// <summary>
	/// Picks up right after the run of two-byte slices (457 + 2 = 459) and goes back to longer
	/// lengths. This entry covers 7 bytes, ending at 466.
	/// </summary>
	public static string Get59()
		=> cache[59] ?? Decode(59, 459, 7);

	public static string Get60()
		=> cache[60] ?? Decode(60, 466, 7);
	public static string Get61()
		=> cache[61] ?? Decode(61, 473, 13);

	public static string Get62()
		=> cache[62] ?? Decode(62, 486, 11);
	public static string Get63()
		=> cache[63] ?? Decode(63, 497, 14);

	public static string Get64()
		=> cache[64] ?? Decode(64, 511, 14);
	public static string Get65()
		=> cache[65] ?? Decode(65, 525, 16);

	public static string Get66()
		=> cache[66] ?? Decode(66, 541, 24);
	public static string Get67()
		=> cache[67] ?? Decode(67, 565, 39);

	public static string Get68()
		=> cache[68] ?? Decode(68, 604, 20);
	public static string Get69()
		=> cache[69] ?? Decode(69, 624, 20);

	public static string Get70()
		=> cache[70] ?? Decode(70, 644, 12);
	public static string Get71()
		=> cache[71] ?? Decode(71, 656, 10);

	public static string Get72()
		=> cache[72] ?? Decode(72, 666, 19);
	public static string Get73()
		=> cache[73] ?? Decode(73, 685, 26);

	/// <summary>
	/// A one-byte slice at offset 711. It decodes to a single character only if that byte is a
	/// complete UTF-8 sequence on its own; otherwise the result is U+FFFD.
	/// </summary>
	public static string Get74()
		=> cache[74] ?? Decode(74, 711, 1);
	public static string Get75()
		=> cache[75] ?? Decode(75, 712, 11);

	public static string Get76()
		=> cache[76] ?? Decode(76, 723, 14);
	public static string Get77()
		=> cache[77] ?? Decode(77, 737, 17);

	public static string Get78()
		=> cache[78] ?? Decode(78, 754, 21);
	public static string Get79()
		=> cache[79] ?? Decode(79, 775, 10);

	/// <summary>
	/// Get80 and Get81 are adjacent one-byte slices at 785 and 786. Each has its own cache slot, so
	/// decoding one does not fill the other.
	/// </summary>
	public static string Get80()
		=> cache[80] ?? Decode(80, 785, 1);
	public static string Get81()
		=> cache[81] ?? Decode(81, 786, 1);

	public static string Get82()
		=> cache[82] ?? Decode(82, 787, 4);
	public static string Get83()
		=> cache[83] ?? Decode(83, 791, 5);

	public static string Get84()
		=> cache[84] ?? Decode(84, 796, 5);
	public static string Get85()
		=> cache[85] ?? Decode(85, 801, 7);

	public static string Get86()
		=> cache[86] ?? Decode(86, 808, 3);
	public static string Get87()
		=> cache[87] ?? Decode(87, 811, 6);

	public static string Get88()
		=> cache[88] ?? Decode(88, 817, 7);
	public static string Get89()
		=> cache[89] ?? Decode(89, 824, 7);

	public static string Get90()
		=> cache[90] ?? Decode(90, 831, 6);
	public static string Get91()
		=> cache[91] ?? Decode(91, 837, 17);

	public static string Get92()
		=> cache[92] ?? Decode(92, 854, 1);
	public static string Get93()
		=> cache[93] ?? Decode(93, 855, 1);

	public static string Get94()
		=> cache[94] ?? Decode(94, 856, 19);
	public static string Get95()
		=> cache[95] ?? Decode(95, 875, 33);

	public static string Get96()
		=> cache[96] ?? Decode(96, 908, 2);
	public static string Get97()
		=> cache[97] ?? Decode(97, 910, 7);

	public static string Get98()
		=> cache[98] ?? Decode(98, 917, 3);
	public static string Get99()
		=> cache[99] ?? Decode(99, 920, 35);

	/// <summary>
	/// Getters can be called in any order, because each depends only on its own slot and byte
	/// range. Decoding bytes 955 to 971 here does not require Get99 to have run first.
	/// </summary>
	public static string Get100()
		=> cache[100] ?? Decode(100, 955, 17);
	public static string Get101()
		=> cache[101] ?? Decode(101, 972, 39);

	public static string Get102()
		=> cache[102] ?? Decode(102, 1011, 3);
	public static string Get103()
		=> cache[103] ?? Decode(103, 1014, 2);

	public static string Get104()
		=> cache[104] ?? Decode(104, 1016, 26);
	public static string Get105()
		=> cache[105] ?? Decode(105, 1042, 19);

	public static string Get106()
		=> cache[106] ?? Decode(106, 1061, 10);
	public static string Get107()
		=> cache[107] ?? Decode(107, 1071, 8);

	public static string Get108()
		=> cache[108] ?? Decode(108, 1079, 7);
	public static string Get109()
		=> cache[109] ?? Decode(109, 1086, 18);

	public static string Get110()
		=> cache[110] ?? Decode(110, 1104, 20);
	public static string Get111()
		=> cache[111] ?? Decode(111, 1124, 18);

	public static string Get112()
		=> cache[112] ?? Decode(112, 1142, 9);
	public static string Get113()
		=> cache[113] ?? Decode(113, 1151, 8);

	public static string Get114()
		=> cache[114] ?? Decode(114, 1159, 13);
	public static string Get115()
		=> cache[115] ?? Decode(115, 1172, 18);

	public static string Get116()
		=> cache[116] ?? Decode(116, 1190, 11);
	public static string Get117()
		=> cache[117] ?? Decode(117, 1201, 1);

	public static string Get118()
		=> cache[118] ?? Decode(118, 1202, 46);
	public static string Get119()
		=> cache[119] ?? Decode(119, 1248, 6);

	public static string Get120()
		=> cache[120] ?? Decode(120, 1254, 22);
	public static string Get121()
		=> cache[121] ?? Decode(121, 1276, 13);

	public static string Get122()
		=> cache[122] ?? Decode(122, 1289, 31);
	public static string Get123()
		=> cache[123] ?? Decode(123, 1320, 15);

	public static string Get124()
		=> cache[124] ?? Decode(124, 1335, 27);
	public static string Get125()
		=> cache[125] ?? Decode(125, 1362, 24);

	public static string Get126()
		=> cache[126] ?? Decode(126, 1386, 43);
	public static string Get127()
		=> cache[127] ?? Decode(127, 1429, 16);

	public static string Get128()
		=> cache[128] ?? Decode(128, 1445, 11);
	public static string Get129()
		=> cache[129] ?? Decode(129, 1456, 5);

	public static string Get130()
		=> cache[130] ?? Decode(130, 1461, 4);
	public static string Get131()
		=> cache[131] ?? Decode(131, 1465, 7);

	public static string Get132()
		=> cache[132] ?? Decode(132, 1472, 22);
	public static string Get133()
		=> cache[133] ?? Decode(133, 1494, 19);

	public static string Get134()
		=> cache[134] ?? Decode(134, 1513, 13);
	public static string Get135()
		=> cache[135] ?? Decode(135, 1526, 14);

	public static string Get136()
		=> cache[136] ?? Decode(136, 1540, 12);
	public static string Get137()
		=> cache[137] ?? Decode(137, 1552, 15);

	public static string Get138()
		=> cache[138] ?? Decode(138, 1567, 13);
	public static string Get139()
		=> cache[139] ?? Decode(139, 1580, 17);

	/// <summary>
	/// At 49 bytes this is one of the longer slices, and it ends at 1646, the offset of Get141.
	/// Comparing each offset plus length with the next getter's offset is how the packing can be
	/// checked.
	/// </summary>
	public static string Get140()
		=> cache[140] ?? Decode(140, 1597, 49);
	public static string Get141()
		=> cache[141] ?? Decode(141, 1646, 14);

	public static string Get142()
		=> cache[142] ?? Decode(142, 1660, 13);
	public static string Get143()
		=> cache[143] ?? Decode(143, 1673, 14);

	public static string Get144()
		=> cache[144] ?? Decode(144, 1687, 15);
	public static string Get145()
		=> cache[145] ?? Decode(145, 1702, 11);

	public static string Get146()
		=> cache[146] ?? Decode(146, 1713, 11);
	public static string Get147()
		=> cache[147] ?? Decode(147, 1724, 18);

	public static string Get148()
		=> cache[148] ?? Decode(148, 1742, 6);
	public static string Get149()
		=> cache[149] ?? Decode(149, 1748, 22);

	public static string Get150()
		=> cache[150] ?? Decode(150, 1770, 18);
	public static string Get151()
		=> cache[151] ?? Decode(151, 1788, 2);

	public static string Get152()
		=> cache[152] ?? Decode(152, 1790, 17);
	public static string Get153()
		=> cache[153] ?? Decode(153, 1807, 7);

	public static string Get154()
		=> cache[154] ?? Decode(154, 1814, 18);
	public static string Get155()
		=> cache[155] ?? Decode(155, 1832, 15);

	public static string Get156()
		=> cache[156] ?? Decode(156, 1847, 8);
	public static string Get157()
		=> cache[157] ?? Decode(157, 1855, 4);

	public static string Get158()
		=> cache[158] ?? Decode(158, 1859, 3);
	public static string Get159()
		=> cache[159] ?? Decode(159, 1862, 5);

	public static string Get160()
		=> cache[160] ?? Decode(160, 1867, 5);
	public static string Get161()
		=> cache[161] ?? Decode(161, 1872, 8);

	public static string Get162()
		=> cache[162] ?? Decode(162, 1880, 12);
	public static string Get163()
		=> cache[163] ?? Decode(163, 1892, 9);

	public static string Get164()
		=> cache[164] ?? Decode(164, 1901, 18);
	public static string Get165()
		=> cache[165] ?? Decode(165, 1919, 3);

	public static string Get166()
		=> cache[166] ?? Decode(166, 1922, 7);
	public static string Get167()
		=> cache[167] ?? Decode(167, 1929, 5);

	public static string Get168()
		=> cache[168] ?? Decode(168, 1934, 6);
	public static string Get169()
		=> cache[169] ?? Decode(169, 1940, 14);

	public static string Get170()
		=> cache[170] ?? Decode(170, 1954, 4);
	public static string Get171()
		=> cache[171] ?? Decode(171, 1958, 5);

	public static string Get172()
		=> cache[172] ?? Decode(172, 1963, 4);
	public static string Get173()
		=> cache[173] ?? Decode(173, 1967, 7);

	public static string Get174()
		=> cache[174] ?? Decode(174, 1974, 12);
	public static string Get175()
		=> cache[175] ?? Decode(175, 1986, 6);

	public static string Get176()
		=> cache[176] ?? Decode(176, 1992, 5);
	public static string Get177()
		=> cache[177] ?? Decode(177, 1997, 20);

	public static string Get178()
		=> cache[178] ?? Decode(178, 2017, 17);
	public static string Get179()
		=> cache[179] ?? Decode(179, 2034, 18);

	public static string Get180()
		=> cache[180] ?? Decode(180, 2052, 11);
	public static string Get181()
		=> cache[181] ?? Decode(181, 2063, 11);

	public static string Get182()
		=> cache[182] ?? Decode(182, 2074, 3);
	public static string Get183()
		=> cache[183] ?? Decode(183, 2077, 7);

	public static string Get184()
		=> cache[184] ?? Decode(184, 2084, 11);
	public static string Get185()
		=> cache[185] ?? Decode(185, 2095, 7);

	public static string Get186()
		=> cache[186] ?? Decode(186, 2102, 7);
	public static string Get187()
		=> cache[187] ?? Decode(187, 2109, 19);

	public static string Get188()
		=> cache[188] ?? Decode(188, 2128, 26);
	public static string Get189()
		=> cache[189] ?? Decode(189, 2154, 3);

	public static string Get190()
		=> cache[190] ?? Decode(190, 2157, 3);
	public static string Get191()
		=> cache[191] ?? Decode(191, 2160, 4);

	public static string Get192()
		=> cache[192] ?? Decode(192, 2164, 14);
	public static string Get193()
		=> cache[193] ?? Decode(193, 2178, 9);

	public static string Get194()
		=> cache[194] ?? Decode(194, 2187, 15);
	public static string Get195()
		=> cache[195] ?? Decode(195, 2202, 24);

	public static string Get196()
		=> cache[196] ?? Decode(196, 2226, 13);
	public static string Get197()
		=> cache[197] ?? Decode(197, 2239, 3);

	public static string Get198()
		=> cache[198] ?? Decode(198, 2242, 19);
	public static string Get199()
		=> cache[199] ?? Decode(199, 2261, 12);

	/// <summary>
	/// A getter's result is fixed once its slot is filled. If data is reassigned afterwards, this
	/// getter still returns the cached string, because the ?? check never reads the bytes again.
	/// Only slots that are still null pick up the new contents.
	/// </summary>
	public static string Get200()
		=> cache[200] ?? Decode(200, 2273, 11);
	public static string Get201()
		=> cache[201] ?? Decode(201, 2284, 11);

	public static string Get202()
		=> cache[202] ?? Decode(202, 2295, 3);
	public static string Get203()
		=> cache[203] ?? Decode(203, 2298, 16);

	public static string Get204()
		=> cache[204] ?? Decode(204, 2314, 4);
	public static string Get205()
		=> cache[205] ?? Decode(205, 2318, 4);

	public static string Get206()
		=> cache[206] ?? Decode(206, 2322, 11);
	public static string Get207()
		=> cache[207] ?? Decode(207, 2333, 11);

	public static string Get208()
		=> cache[208] ?? Decode(208, 2344, 10);
	public static string Get209()
		=> cache[209] ?? Decode(209, 2354, 10);

	public static string Get210()
		=> cache[210] ?? Decode(210, 2364, 11);
	public static string Get211()
		=> cache[211] ?? Decode(211, 2375, 15);

	public static string Get212()
		=> cache[212] ?? Decode(212, 2390, 4);
	public static string Get213()
		=> cache[213] ?? Decode(213, 2394, 4);

	public static string Get214()
		=> cache[214] ?? Decode(214, 2398, 1);
	public static string Get215()
		=> cache[215] ?? Decode(215, 2399, 18);

	public static string Get216()
		=> cache[216] ?? Decode(216, 2417, 13);
	public static string Get217()
		=> cache[217] ?? Decode(217, 2430, 14);

	public static string Get218()
		=> cache[218] ?? Decode(218, 2444, 5);
	public static string Get219()
		=> cache[219] ?? Decode(219, 2449, 9);

	public static string Get220()
		=> cache[220] ?? Decode(220, 2458, 20);
	public static string Get221()
		=> cache[221] ?? Decode(221, 2478, 15);

	public static string Get222()
		=> cache[222] ?? Decode(222, 2493, 12);
	public static string Get223()
		=> cache[223] ?? Decode(223, 2505, 26);

	/// <summary>
	/// Get224 and Get225 read one byte each, at 2531 and 2532, and Get226 starts at 2533.
	/// </summary>
	public static string Get224()
		=> cache[224] ?? Decode(224, 2531, 1);
	public static string Get225()
		=> cache[225] ?? Decode(225, 2532, 1);

	public static string Get226()
		=> cache[226] ?? Decode(226, 2533, 17);
	public static string Get227()
		=> cache[227] ?? Decode(227, 2550, 17);

	public static string Get228()
		=> cache[228] ?? Decode(228, 2567, 10);
	public static string Get229()
		=> cache[229] ?? Decode(229, 2577, 15);

	public static string Get230()
		=> cache[230] ?? Decode(230, 2592, 16);
	public static string Get231()
		=> cache[231] ?? Decode(231, 2608, 16);

	public static string Get232()
		=> cache[232] ?? Decode(232, 2624, 12);
	public static string Get233()
		=> cache[233] ?? Decode(233, 2636, 14);

	public static string Get234()
		=> cache[234] ?? Decode(234, 2650, 14);
	public static string Get235()
		=> cache[235] ?? Decode(235, 2664, 21);

	public static string Get236()
		=> cache[236] ?? Decode(236, 2685, 17);
	public static string Get237()
		=> cache[237] ?? Decode(237, 2702, 20);

	public static string Get238()
		=> cache[238] ?? Decode(238, 2722, 13);
	public static string Get239()
		=> cache[239] ?? Decode(239, 2735, 17);

	public static string Get240()
		=> cache[240] ?? Decode(240, 2752, 12);
	public static string Get241()
		=> cache[241] ?? Decode(241, 2764, 11);

	public static string Get242()
		=> cache[242] ?? Decode(242, 2775, 5);
	public static string Get243()
		=> cache[243] ?? Decode(243, 2780, 11);

	public static string Get244()
		=> cache[244] ?? Decode(244, 2791, 10);
	public static string Get245()
		=> cache[245] ?? Decode(245, 2801, 1);

	public static string Get246()
		=> cache[246] ?? Decode(246, 2802, 6);
	public static string Get247()
		=> cache[247] ?? Decode(247, 2808, 20);

	public static string Get248()
		=> cache[248] ?? Decode(248, 2828, 49);
	public static string Get249()
		=> cache[249] ?? Decode(249, 2877, 12);

	public static string Get250()
		=> cache[250] ?? Decode(250, 2889, 52);
	public static string Get251()
		=> cache[251] ?? Decode(251, 2941, 13);

	public static string Get252()
		=> cache[252] ?? Decode(252, 2954, 21);
	public static string Get253()
		=> cache[253] ?? Decode(253, 2975, 1);

	public static string Get254()
		=> cache[254] ?? Decode(254, 2976, 3);
	public static string Get255()
		=> cache[255] ?? Decode(255, 2979, 13);

	public static string Get256()
		=> cache[256] ?? Decode(256, 2992, 19);
	public static string Get257()
		=> cache[257] ?? Decode(257, 3011, 16);

	public static string Get258()
		=> cache[258] ?? Decode(258, 3027, 15);
	public static string Get259()
		=> cache[259] ?? Decode(259, 3042, 3);

	public static string Get260()
		=> cache[260] ?? Decode(260, 3045, 3);
	public static string Get261()
		=> cache[261] ?? Decode(261, 3048, 4);

	public static string Get262()
		=> cache[262] ?? Decode(262, 3052, 11);
	public static string Get263()
		=> cache[263] ?? Decode(263, 3063, 12);

	public static string Get264()
		=> cache[264] ?? Decode(264, 3075, 12);
	public static string Get265()
		=> cache[265] ?? Decode(265, 3087, 16);

	public static string Get266()
		=> cache[266] ?? Decode(266, 3103, 19);
	public static string Get267()
		=> cache[267] ?? Decode(267, 3122, 13);

	public static string Get268()
		=> cache[268] ?? Decode(268, 3135, 22);
	public static string Get269()
		=> cache[269] ?? Decode(269, 3157, 42);

	public static string Get270()
		=> cache[270] ?? Decode(270, 3199, 14);
	public static string Get271()
		=> cache[271] ?? Decode(271, 3213, 24);

	public static string Get272()
		=> cache[272] ?? Decode(272, 3237, 59);
	public static string Get273()
		=> cache[273] ?? Decode(273, 3296, 23);

	/// <summary>
	/// 77 bytes starting at 3319 end at 3396, the exact offset of Get275.
	/// </summary>
	public static string Get274()
		=> cache[274] ?? Decode(274, 3319, 77);
	public static string Get275()
		=> cache[275] ?? Decode(275, 3396, 44);

	public static string Get276()
		=> cache[276] ?? Decode(276, 3440, 10);
	public static string Get277()
		=> cache[277] ?? Decode(277, 3450, 39);

	public static string Get278()
		=> cache[278] ?? Decode(278, 3489, 9);
	public static string Get279()
		=> cache[279] ?? Decode(279, 3498, 1);

	public static string Get280()
		=> cache[280] ?? Decode(280, 3499, 13);
	public static string Get281()
		=> cache[281] ?? Decode(281, 3512, 25);

	public static string Get282()
		=> cache[282] ?? Decode(282, 3537, 27);
	public static string Get283()
		=> cache[283] ?? Decode(283, 3564, 26);

	public static string Get284()
		=> cache[284] ?? Decode(284, 3590, 54);
	public static string Get285()
		=> cache[285] ?? Decode(285, 3644, 57);

	public static string Get286()
		=> cache[286] ?? Decode(286, 3701, 40);
	public static string Get287()
		=> cache[287] ?? Decode(287, 3741, 31);

	public static string Get288()
		=> cache[288] ?? Decode(288, 3772, 22);
	public static string Get289()
		=> cache[289] ?? Decode(289, 3794, 56);

	public static string Get290()
		=> cache[290] ?? Decode(290, 3850, 12);
	public static string Get291()
		=> cache[291] ?? Decode(291, 3862, 21);

	public static string Get292()
		=> cache[292] ?? Decode(292, 3883, 11);
	public static string Get293()
		=> cache[293] ?? Decode(293, 3894, 10);

	/// <summary>
	/// 79 bytes from 3904 to 3982, so Get295 begins at 3983.
	/// </summary>
	public static string Get294()
		=> cache[294] ?? Decode(294, 3904, 79);
	public static string Get295()
		=> cache[295] ?? Decode(295, 3983, 39);

	public static string Get296()
		=> cache[296] ?? Decode(296, 4022, 6);
	public static string Get297()
		=> cache[297] ?? Decode(297, 4028, 9);

	public static string Get298()
		=> cache[298] ?? Decode(298, 4037, 8);
	public static string Get299()
		=> cache[299] ?? Decode(299, 4045, 24);

	public static string Get300()
		=> cache[300] ?? Decode(300, 4069, 42);
	public static string Get301()
		=> cache[301] ?? Decode(301, 4111, 28);

	public static string Get302()
		=> cache[302] ?? Decode(302, 4139, 8);
	public static string Get303()
		=> cache[303] ?? Decode(303, 4147, 70);

	public static string Get304()
		=> cache[304] ?? Decode(304, 4217, 26);
	public static string Get305()
		=> cache[305] ?? Decode(305, 4243, 42);

	public static string Get306()
		=> cache[306] ?? Decode(306, 4285, 12);
	public static string Get307()
		=> cache[307] ?? Decode(307, 4297, 70);

	public static string Get308()
		=> cache[308] ?? Decode(308, 4367, 76);
	public static string Get309()
		=> cache[309] ?? Decode(309, 4443, 9);

	public static string Get310()
		=> cache[310] ?? Decode(310, 4452, 77);
	public static string Get311()
		=> cache[311] ?? Decode(311, 4529, 47);

	public static string Get312()
		=> cache[312] ?? Decode(312, 4576, 52);
	public static string Get313()
		=> cache[313] ?? Decode(313, 4628, 53);

	public static string Get314()
		=> cache[314] ?? Decode(314, 4681, 59);
	public static string Get315()
		=> cache[315] ?? Decode(315, 4740, 31);

	public static string Get316()
		=> cache[316] ?? Decode(316, 4771, 68);
	public static string Get317()
		=> cache[317] ?? Decode(317, 4839, 50);

	public static string Get318()
		=> cache[318] ?? Decode(318, 4889, 56);
	public static string Get319()
		=> cache[319] ?? Decode(319, 4945, 48);

	public static string Get320()
		=> cache[320] ?? Decode(320, 4993, 55);
	public static string Get321()
		=> cache[321] ?? Decode(321, 5048, 54);

	public static string Get322()
		=> cache[322] ?? Decode(322, 5102, 55);
	public static string Get323()
		=> cache[323] ?? Decode(323, 5157, 61);

	public static string Get324()
		=> cache[324] ?? Decode(324, 5218, 48);
	/// <summary>
	/// The longest slice in the table: 98 bytes from 5266, ending at 5364 where Get326 starts.
	/// Decoding it produces at most 98 characters, and fewer if it contains multi-byte sequences.
	/// </summary>
	public static string Get325()
		=> cache[325] ?? Decode(325, 5266, 98);

	public static string Get326()
		=> cache[326] ?? Decode(326, 5364, 18);
	public static string Get327()
		=> cache[327] ?? Decode(327, 5382, 33);

	public static string Get328()
		=> cache[328] ?? Decode(328, 5415, 2);
	public static string Get329()
		=> cache[329] ?? Decode(329, 5417, 7);

	public static string Get330()
		=> cache[330] ?? Decode(330, 5424, 23);
	public static string Get331()
		=> cache[331] ?? Decode(331, 5447, 4);

	public static string Get332()
		=> cache[332] ?? Decode(332, 5451, 4);
	public static string Get333()
		=> cache[333] ?? Decode(333, 5455, 3);

	public static string Get334()
		=> cache[334] ?? Decode(334, 5458, 5);
	/// <summary>
	/// Get335 and Get336 are single-byte slices at 5463 and 5464. Get337 then takes 4 bytes, so the
	/// single-byte Get338 lands at 5469.
	/// </summary>
	public static string Get335()
		=> cache[335] ?? Decode(335, 5463, 1);

	public static string Get336()
		=> cache[336] ?? Decode(336, 5464, 1);
	public static string Get337()
		=> cache[337] ?? Decode(337, 5465, 4);

	public static string Get338()
		=> cache[338] ?? Decode(338, 5469, 1);
	public static string Get339()
		=> cache[339] ?? Decode(339, 5470, 16);

	public static string Get340()
		=> cache[340] ?? Decode(340, 5486, 21);
	public static string Get341()
		=> cache[341] ?? Decode(341, 5507, 21);

	public static string Get342()
		=> cache[342] ?? Decode(342, 5528, 11);
	public static string Get343()
		=> cache[343] ?? Decode(343, 5539, 11);

	public static string Get344()
		=> cache[344] ?? Decode(344, 5550, 10);
	public static string Get345()
		=> cache[345] ?? Decode(345, 5560, 12);

	public static string Get346()
		=> cache[346] ?? Decode(346, 5572, 16);
	public static string Get347()
		=> cache[347] ?? Decode(347, 5588, 16);

	public static string Get348()
		=> cache[348] ?? Decode(348, 5604, 15);
	public static string Get349()
		=> cache[349] ?? Decode(349, 5619, 17);

	public static string Get350()
		=> cache[350] ?? Decode(350, 5636, 13);
	public static string Get351()
		=> cache[351] ?? Decode(351, 5649, 14);

	public static string Get352()
		=> cache[352] ?? Decode(352, 5663, 14);
	/// <summary>
	/// Get353 and Get354 are both 12 bytes long, at 5677 and 5689, but they use separate slots 353
	/// and 354. The table never merges entries, even entries of the same length.
	/// </summary>
	public static string Get353()
		=> cache[353] ?? Decode(353, 5677, 12);

	public static string Get354()
		=> cache[354] ?? Decode(354, 5689, 12);
	public static string Get355()
		=> cache[355] ?? Decode(355, 5701, 66);

	public static string Get356()
		=> cache[356] ?? Decode(356, 5767, 68);
	public static string Get357()
		=> cache[357] ?? Decode(357, 5835, 32);

	public static string Get358()
		=> cache[358] ?? Decode(358, 5867, 20);
	public static string Get359()
		=> cache[359] ?? Decode(359, 5887, 39);

	/// <summary>
	/// A single byte at 5926, and Get361 starts immediately after it at 5927.
	/// </summary>
	public static string Get360()
		=> cache[360] ?? Decode(360, 5926, 1);
	public static string Get361()
		=> cache[361] ?? Decode(361, 5927, 26);

	public static string Get362()
		=> cache[362] ?? Decode(362, 5953, 27);
	public static string Get363()
		=> cache[363] ?? Decode(363, 5980, 8);

	public static string Get364()
		=> cache[364] ?? Decode(364, 5988, 53);
	public static string Get365()
		=> cache[365] ?? Decode(365, 6041, 28);

	public static string Get366()
		=> cache[366] ?? Decode(366, 6069, 46);
	public static string Get367()
		=> cache[367] ?? Decode(367, 6115, 4);

	/// <summary>
	/// Get368 through Get373 are six consecutive 7-byte slices. Their offsets are 6119, 6126, 6133,
	/// 6140, 6147 and 6154, each seven more than the last.
	/// </summary>
	public static string Get368()
		=> cache[368] ?? Decode(368, 6119, 7);
	public static string Get369()
		=> cache[369] ?? Decode(369, 6126, 7);

	public static string Get370()
		=> cache[370] ?? Decode(370, 6133, 7);
	public static string Get371()
		=> cache[371] ?? Decode(371, 6140, 7);

	public static string Get372()
		=> cache[372] ?? Decode(372, 6147, 7);
	public static string Get373()
		=> cache[373] ?? Decode(373, 6154, 7);

	/// <summary>
	/// Ends at 6175 (6161 + 14), which is where the final entry starts.
	/// </summary>
	public static string Get374()
		=> cache[374] ?? Decode(374, 6161, 14);

	/// <summary>
	/// The last entry, bytes 6175 to 6191, sets the minimum sizes: data needs 6192 bytes and cache
	/// needs 376 slots. A new entry added after it would take index 376 and offset 6192, and both
	/// arrays would have to grow to match.
	/// </summary>
	public static string Get375()
		=> cache[375] ?? Decode(375, 6175, 17);
}
