/*
 * Decides which firmware options need a user-confirmed BOOTSEL installation. For those options, it
 * checks that the bundle carries exactly the full UF2 install images and builds pinned here. It
 * also creates and checks the locally stored attestations that record the user's confirmation.
 * Version predicates route each option to one of four image tables (native-usability,
 * generic/runtime-capture, hardware-settings, or the older per-version table), and each table
 * throws IOException on any build, size or digest mismatch. ValidateOption runs those checks only
 * for their exceptions, and PolicyId, IsConfirmed, CreateAttestation and ConfirmationText call it
 * before doing anything else with an option. CreateAttestation builds a record from a live report
 * using the same fields IsConfirmed later matches, IsCurrent combines report.Matches with that
 * confirmation check, and the class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenvoNor
{
    internal static class ProtectedStartupMigration
    {
        /// <summary>
        /// Fixed evidence tag that CreateAttestation writes into every record; IsConfirmed accepts
        /// only attestations carrying exactly this string.
        /// </summary>
        internal const string Evidence = "user-confirmed BOOTSEL";
        /// <summary>
        /// Pinned 64-character lowercase hex values. Names ending in Application are compared with
        /// FirmwareBuild or PeerBuild, names ending in Uf2 with BundleFile.Sha256, and
        /// ProtectedCode values are only concatenated into policy ids. Every comparison is ordinal
        /// string equality. The unprefixed set serves a8pico 1.5.6 and a8duo 1.6.1 in
        /// InstallImages.
        /// </summary>
        internal const string SoloApplication =
            "ef5cc93ad9fb0c6ef334550fc9b49eb7aef42fac605944b18e20f7c555bad849";
        internal const string DuoApplication =
            "beb7a4d898e8f770cfeca00834dd4d69fae0339f242437d222dd0ee8001f3df1";
        internal const string DuoPeerApplication =
            "f2bf6651b892bd1576ec82ff784f1910f584db16f41afbfd0ea8f2d30787f451";
        internal const string SoloUf2 =
            "8f2a5dc4271961c39f698d446b97db0a19c6e34e8c1181cc866ebfae3f03ca94";
        internal const string DuoAUf2 =
            "e5ccb0aa2caa70ad709513a0be2c26a21935769a6f14a2e2dd97b8cf45ac53b3";
        internal const string DuoBUf2 =
            "f6d54b7bcd6bf76e4e86f41416858064b4cc59a6fd46fabf34b1c9b4081bfb59";
        internal const string SoloProtectedCode =
            "476323103b07d4850ae7b3f43d2c43b03ee432088f7053a4fa6a2d4b45057490";
        internal const string DuoProtectedCode =
            "086e81a1f45efe8f61e6c575d7044b9b49786f1ae504251a13a9763b2eb0bafe";
        /// <summary>
        /// Current set, used by InstallImages and PolicyId for a8pico 1.5.8 and a8duo 1.6.7.
        /// </summary>
        internal const string CurrentSoloApplication =
            "555b7d27e3c0ed66fb47b22171349cd410a998e8e973a24a353cfd77e88daf12";
        internal const string CurrentDuoApplication =
            "7a5f31aa1234142d4c667798c73a9204b33083ee4db51ef560754b236c5f0162";
        internal const string CurrentDuoPeerApplication =
            "21cb613972ea816dd5d5920cc272ca1486f49d01e62c99e904820c155d59037e";
        internal const string CurrentSoloUf2 =
            "585a43d3a2fefded0c727020caeed658fe66ca2a65b0052420bd1cbe9f0d7e40";
        internal const string CurrentDuoAUf2 =
            "5f1e9adb4941368e316eb79ee44d12c162001e474c820c99e0e542b7550cccef";
        internal const string CurrentDuoBUf2 =
            "146ef710926ca0114532fc00c107e9bca6d96a747814b6d3bb60fbe3cfc0be69";
        internal const string CurrentSoloProtectedCode =
            "58836ef4ac1732e8113824e5b32437a4b9aebca3fd2f2582c75b234db3ea4dec";
        internal const string CurrentDuoProtectedCode =
            "79b5e839825aed97d3ebc5d4753ccb660bf5b5cf2cb316482d1255d2ad70182f";
        /// <summary>
        /// Native set, used for a8pico 1.5.9 and a8duo 1.6.8. Its Duo application and peer digests
        /// are also the build checks for a8duo 1.5.9. NativeSoloProtectedCode is reused by several
        /// later Solo policies.
        /// </summary>
        internal const string NativeSoloApplication =
            "ddf70c9c848f497796e9b8e62612262b38f306feb8e33c0b95eafcfedf8a83fb";
        internal const string NativeDuoApplication =
            "95ae263470ddf97c48395cd8e5bdea4d995201f015a0fc6c0046b1dd9121aaa1";
        internal const string NativeDuoPeerApplication =
            "db1dddaeee85142ec73bc1a5b72950af4cfe8b3bb5a5ab38978d724ecdb16d6e";
        internal const string NativeSoloUf2 =
            "d1fd915f2ffa111a4532ff55808d6881b4df30ce2d824848e5be52475dc3e8e0";
        internal const string NativeDuoAUf2 =
            "82e27c284b60ab4ee11686092dcc8fb788e64867eb98b5376761c46026e8ea7a";
        internal const string NativeDuoBUf2 =
            "3b739eb08d495167937aacdc0c5e187696e3d29a2ddb284e57261a7d1838ddd6";
        internal const string NativeSoloProtectedCode =
            "833a95365e299b3c91076b6423a2f0717eecc084bb0dca172d1e396ab95cda06";
        internal const string NativeDuoProtectedCode =
            "342932fa83916da1b328808b3c3f64bdd42a5de066dffce7b34ebded68bb4dd6";
        /// <summary>
        /// Image digests used only for a8duo 1.5.9, where AlignedDuo is true. That release still
        /// checks its builds against the Native application and peer values.
        /// </summary>
        internal const string AlignedDuoAUf2 =
            "eb1c7dec59a4c0fd963724dbb4994579c654ca527e2cfdd85acc4db97e2724c6";
        internal const string AlignedDuoBUf2 =
            "0a51bb49d9fb355e77ab5eba3d4833ec29c3855e0d75e99789319864a3022897";
        /// <summary>
        /// Release 1.6.14, routed through HardwareSettingsImages when the previous flag is true.
        /// </summary>
        internal const string PreviousHardwareSettingsVersion = "1.6.14";
        internal const string PreviousHardwareSettingsSoloApplication =
            "b9a1d1fddc9c79fb140e4692bdc52b88a96e25346c7a5b8af6740bf7fddf1a60";
        internal const string PreviousHardwareSettingsDuoApplication =
            "f7dfbfc745c16a121932d76e3d02bd6adbf3b17d40fc08dddabc8cb79c1060ca";
        /// <summary>
        /// Alias, so a8duo 1.6.14, 1.6.8 and 1.5.9 all expect the same PeerBuild value.
        /// </summary>
        internal const string PreviousHardwareSettingsDuoPeerApplication = NativeDuoPeerApplication;
        internal const string PreviousHardwareSettingsSoloUf2 =
            "5cc34901304d7e1d9e65e66049763904988a6158ec50ea54a985dd4ca176fea4";
        internal const string PreviousHardwareSettingsDuoAUf2 =
            "cf8dcc6c904d294d39b1b4e749679be0882dcec8ff62dbdb8847130563fabc51";
        internal const string PreviousHardwareSettingsDuoBUf2 =
            "74724b1275d55c246729fdaea2b51a725fe29898d896dbd64a2b25a3fc2e9ba1";
        /// <summary>
        /// Exact byte counts a bundle row must report. The Duo B value is also the required B size
        /// for every older Duo release in InstallImages.
        /// </summary>
        internal const long PreviousHardwareSettingsSoloUf2Bytes = 497664;
        internal const long PreviousHardwareSettingsDuoAUf2Bytes = 608256;
        internal const long PreviousHardwareSettingsDuoBUf2Bytes = 854016;
        /// <summary>
        /// Release 1.6.15, selected by the firstStart flag in HardwareSettingsImages.
        /// </summary>
        internal const string FirstStartVersion = "1.6.15";
        internal const string FirstStartSoloApplication =
            "5605a928996a3f160b732762a0a94b05487b73583a505106ecbf0d6fe2104ece";
        internal const string FirstStartDuoApplication =
            "3edaf094546180ba81370b2579d41198264bbffa681a1c9af5ce7d68342f37c5";
        internal const string FirstStartDuoPeerApplication =
            "b5a3c8c8d885007d08b957727a7ea814a50303d40005764f6610e803a6eb2cfa";
        internal const string FirstStartSoloUf2 =
            "2b91811f58ab2c9e18bcf928286a9e778f906930b9a330b9d392fc5b47fae580";
        internal const string FirstStartDuoAUf2 =
            "d9a90874f38a4d345ed7a4d6ead9adaaa6f131e52f6f295620dd447ed327bfe1";
        internal const string FirstStartDuoBUf2 =
            "3f0c0135badf67465a72d3fa2b118f3567a77d80abfc7faee6becf1d61fc4104";
        internal const long FirstStartSoloUf2Bytes = 501760;
        internal const long FirstStartDuoAUf2Bytes = 616448;
        internal const long FirstStartDuoBUf2Bytes = 861184;
        /// <summary>
        /// Release 1.6.20, which HardwareSettingsImages uses when neither the previous nor the
        /// firstStart flag is set.
        /// </summary>
        internal const string HardwareSettingsVersion = "1.6.20";
        internal const string HardwareSettingsSoloApplication =
            "08aca5672f0392d28fad0ee9342740238505b496f2888d6ff4abcdab7044ef21";
        internal const string HardwareSettingsDuoApplication =
            "82c01dd69ad68767e49ada44748d3d61e0b3441875477a848b7ea4862c5df470";
        internal const string HardwareSettingsDuoPeerApplication =
            "e41c1cef85096feb7301a509c15ce7a23ecbb0db7c1ca86f49b0753b5b6cb1f6";
        internal const string HardwareSettingsSoloUf2 =
            "3a3c6080f3f8e058555461daf0296dd1e16375a6e06c782fa31995ad5db4f579";
        internal const string HardwareSettingsDuoAUf2 =
            "ce81a55231a659f28dde31ccabe5fc842202f92bf8bc02c9b727f91c5340a9e5";
        internal const string HardwareSettingsDuoBUf2 =
            "cc76347ca2e96e1dffd1df6072c2c0e201b7e3204cad6f5117304c70656c51b1";
        internal const long HardwareSettingsSoloUf2Bytes = 512512;
        internal const long HardwareSettingsDuoAUf2Bytes = 628736;
        internal const long HardwareSettingsDuoBUf2Bytes = 862208;
        /// <summary>
        /// Release 1.6.38 for both targets, handled by GenericFirmwareImages.
        /// </summary>
        internal const string GenericFirmwareVersion = "1.6.38";
        internal const string GenericSoloApplication =
            "b60c6137619714ab04661bca95c84d47dfec2483e1f9e4487ef08d594f582a99";
        internal const string GenericDuoApplication =
            "c4b04b10f726759f8182271c133449f12728aa44ab63af07ab828a8c336e5ba1";
        internal const string GenericDuoPeerApplication =
            "aa511abd91b3a3a31911812eebb7c1630688f50eec07b1a2bd7d9e34f3ed442e";
        internal const string GenericSoloUf2 =
            "3c3dbde36d9bd839ba08a67ef4e912c4bbdfa9a3b453d73f7c74e1b6ec2de0a8";
        internal const string GenericDuoAUf2 =
            "528bff2a6be1e6b5f1e662448214c5f55415968ed5021a5f040455d509deef2c";
        internal const string GenericDuoBUf2 =
            "20c1cbec10081474ec5fce0825726a349816a30a46d60d2b79cd73fad690dee5";
        internal const long GenericSoloUf2Bytes = 535552;
        internal const long GenericDuoAUf2Bytes = 665088;
        internal const long GenericDuoBUf2Bytes = 862720;
        /// <summary>
        /// Same value as the native Solo code, so the Solo policy id for 1.6.38 equals that of
        /// 1.5.9.
        /// </summary>
        internal const string GenericSoloProtectedCode = NativeSoloProtectedCode;
        internal const string GenericDuoProtectedCode =
            "e903bb6aec5aecc782be0c75961547e7e5ce2d707bdc2f0b51963573451d5b68";
        /// <summary>
        /// Solo-only set for 1.6.39. RuntimeCaptureSolo requires target a8pico, so this table never
        /// applies to a Duo.
        /// </summary>
        internal const string RuntimeCaptureVersion = "1.6.39";
        internal const string RuntimeCaptureSoloApplication =
            "7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef";
        internal const string RuntimeCaptureSoloUf2 =
            "83dbefcefaa66b4673862e12f3157c046392bf132d2b19a2e99b922001c5a4e4";
        internal const long RuntimeCaptureSoloUf2Bytes = 551424;
        /// <summary>
        /// The two targets reach the native-usability table at different versions: a8pico at
        /// 1.6.46, a8duo at 1.6.67.
        /// </summary>
        internal const string NativeUsabilitySoloVersion = "1.6.46";
        internal const string NativeUsabilityDuoVersion = "1.6.67";
        internal const string NativeUsabilitySoloApplication =
            "7ce02b9e8b272673fd6cd40d8b8ff5b9d6637f7a90c00449e7517ab31001985b";
        internal const string NativeUsabilityDuoApplication =
            "8728b0db910d4e2b4d7bb3482b47b729422ff1fceceb332315b03a0201625a9c";
        internal const string NativeUsabilityDuoPeerApplication =
            "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f";
        internal const string NativeUsabilitySoloUf2 =
            "6b834916472cead3b5c5b464ab030e8b201840078a7db308d41291f62eba23b1";
        internal const string NativeUsabilityDuoAUf2 =
            "fbd9e81330bdfff1dae8cd1b7fd4ff1c64c7496c7f5922d1df93a05f09b5eae7";
        internal const string NativeUsabilityDuoBUf2 =
            "041cb1223887f991c349688a7164d8feba5ebcbdce8df7830387772a4898752b";
        internal const long NativeUsabilitySoloUf2Bytes = 588288;
        internal const long NativeUsabilityDuoAUf2Bytes = 756224;
        internal const long NativeUsabilityDuoBUf2Bytes = 868352;
        /// <summary>
        /// Alias of the native Solo code, so 1.6.46 Solo shares its policy id with 1.5.9 Solo.
        /// </summary>
        internal const string NativeUsabilitySoloProtectedCode = NativeSoloProtectedCode;
        internal const string NativeUsabilityDuoProtectedCode =
            "ec75cd53f7f9bf39ea325e85957b5f263412cba2d25d55ff61f9f0428d2de461";
        /// <summary>
        /// Appears only in the Duo native-usability policy id, after the Duo code and a colon.
        /// </summary>
        internal const string NativeUsabilityDuoPeerProtectedCode =
            "a93d2ca7a842f15c3cef007c5fea51d768ac946d17297ed0a06dddb8fac40742";
        internal const string RequiredMessage =
            "One-time BOOTSEL setup required. BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access. Open Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases firmware, games, settings and saves on the selected Pico flash. MPE sends its built-in eraser and matching factory firmware directly to RPI-RP2; you do not need to save or copy a loose UF2. Disconnect all Atari power before setup. Reconnect normal cartridge storage and confirm the completed installation. If matching full firmware is already installed, refresh and confirm it without erasing or flashing again.";
        /// <summary>
        /// Three paragraphs separated by blank lines. It describes the confirmation as a local
        /// statement, which matches IsConfirmed: that method checks stored records and live report
        /// fields, not any detected property of protected code.
        /// </summary>
        internal const string HelpText =
            "BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access.\n\n" +
            "First-time setup and protected startup repairs use MPE's guided installer. Back up the cartridge first and disconnect all Atari power. Open Cartridge & firmware options → First-time install / erase cartridge, then follow the per-board erase and install steps. MPE sends the matching firmware directly to the selected RPI-RP2 board. Solo uses one board; Duo requires both Pico boards, one at a time. A UF2 on normal cartridge storage is not a completed BOOTSEL installation.\n\n" +
            "After setup, reconnect normal USB storage and refresh. If the live firmware matches, use Confirm BOOTSEL once for this cartridge. This records your statement locally; it is not detected proof of protected code. The running application and both Duo builds must still match. Later compatible updates use MPE's normal verified firmware update; do not repeat the erase step when adding or updating games.";

        /// <summary>
        /// Null never requires confirmation, so ValidateOption(null) does nothing and
        /// IsConfirmed(null, ...) returns true. A pico-arm desktop architecture or any
        /// hardware-settings release always requires it.
        /// </summary>
        internal static bool RequiresConfirmation(FirmwareOption option)
        {
            if (option == null) return false;
            if (option.DesktopArchitecture == "pico-arm" || HardwareSettings(option)) return true;
            // Because && binds tighter than ||, each target is paired only with its own list. For
            // example, a8duo 1.6.7 requires confirmation, while a8duo 1.5.8 does not, since 1.5.8
            // is listed only for a8pico.
            return option.Target == "a8pico" && (option.FirmwareVersion == "1.5.6" ||
                                                 option.FirmwareVersion == "1.5.8" ||
                                                 option.FirmwareVersion == "1.5.9") ||
                   option.Target == "a8duo" && (option.FirmwareVersion == "1.5.9" ||
                                                option.FirmwareVersion == "1.6.1" ||
                                                option.FirmwareVersion == "1.6.7" ||
                                                option.FirmwareVersion == "1.6.8");
        }

        /// <summary>
        /// Duo 1.5.9 gets its own UF2 digests in InstallImages, and IsConfirmed additionally
        /// requires the report to match and the peer to run the same version.
        /// </summary>
        private static bool AlignedDuo(FirmwareOption option)
        {
            return option.Target == "a8duo" && option.FirmwareVersion == "1.5.9";
        }

        private static bool RuntimeCaptureSolo(FirmwareOption option)
        {
            return option.Target == "a8pico" && option.FirmwareVersion == RuntimeCaptureVersion;
        }

        private static bool NativeUsability(FirmwareOption option)
        {
            return option.Target == "a8pico" && option.FirmwareVersion == NativeUsabilitySoloVersion ||
                   option.Target == "a8duo" && option.FirmwareVersion == NativeUsabilityDuoVersion;
        }

        /// <summary>
        /// Groups every release that InstallImages hands to HardwareSettingsImages. The outer
        /// target test limits all of them to a8pico or a8duo.
        /// </summary>
        private static bool HardwareSettings(FirmwareOption option)
        {
            return (option.Target == "a8pico" || option.Target == "a8duo") &&
                   (option.FirmwareVersion == HardwareSettingsVersion ||
                    option.FirmwareVersion == FirstStartVersion ||
                    option.FirmwareVersion == PreviousHardwareSettingsVersion ||
                    option.FirmwareVersion == GenericFirmwareVersion ||
                    RuntimeCaptureSolo(option) ||
                    NativeUsability(option));
        }

        /// <summary>
        /// Native usability is dispatched first, then generic and runtime capture. Because of that
        /// order, only 1.6.14, 1.6.15 and 1.6.20 reach the flag-based tables below.
        /// </summary>
        private static List<BundleFile> HardwareSettingsImages(FirmwareOption option)
        {
            if (NativeUsability(option)) return NativeUsabilityImages(option);
            if (option.FirmwareVersion == GenericFirmwareVersion || RuntimeCaptureSolo(option))
                return GenericFirmwareImages(option);

            // At most one of previous and firstStart can be true. Any version with neither flag
            // that gets this far is 1.6.20.
            bool duo = option.Target == "a8duo";
            bool previous = option.FirmwareVersion == PreviousHardwareSettingsVersion;
            bool firstStart = option.FirmwareVersion == FirstStartVersion;
            string build = duo
                ? (previous ? PreviousHardwareSettingsDuoApplication :
                   firstStart ? FirstStartDuoApplication : HardwareSettingsDuoApplication)
                : (previous ? PreviousHardwareSettingsSoloApplication :
                   firstStart ? FirstStartSoloApplication : HardwareSettingsSoloApplication);
            // Computed for Solo too, but it is only compared when duo is true.
            string peer = previous ? PreviousHardwareSettingsDuoPeerApplication :
                          firstStart ? FirstStartDuoPeerApplication : HardwareSettingsDuoPeerApplication;
            // A build mismatch throws before any bundle file is examined.
            if (option.FirmwareBuild != build || (duo && option.PeerBuild != peer))
                throw new IOException("The protected-startup setup does not match the qualified firmware. Refresh the application components.");

            (string Name, long Bytes, string Hash)[] required = duo
                ? new[] {("A8PicoDuo-A.uf2", previous ? PreviousHardwareSettingsDuoAUf2Bytes :
                                              firstStart ? FirstStartDuoAUf2Bytes : HardwareSettingsDuoAUf2Bytes,
                          previous ? PreviousHardwareSettingsDuoAUf2 :
                          firstStart ? FirstStartDuoAUf2 : HardwareSettingsDuoAUf2),
                         ("A8PicoDuo-B.uf2", previous ? PreviousHardwareSettingsDuoBUf2Bytes :
                                              firstStart ? FirstStartDuoBUf2Bytes : HardwareSettingsDuoBUf2Bytes,
                          previous ? PreviousHardwareSettingsDuoBUf2 :
                          firstStart ? FirstStartDuoBUf2 : HardwareSettingsDuoBUf2)}
                : new[] {("A8PicoCart-MPE.uf2", previous ? PreviousHardwareSettingsSoloUf2Bytes :
                                                 firstStart ? FirstStartSoloUf2Bytes : HardwareSettingsSoloUf2Bytes,
                          previous ? PreviousHardwareSettingsSoloUf2 :
                          firstStart ? FirstStartSoloUf2 : HardwareSettingsSoloUf2)};
            List<BundleFile> images = new List<BundleFile>();
            foreach (var item in required)
            {
                // Rows are matched by file name alone, ignoring directory and case, and rows
                // marked DesktopOnly are excluded.
                BundleFile[] rows = option.Files.Where(row => !row.DesktopOnly &&
                    Path.GetFileName(row.Destination).Equals(item.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                // Zero or several matching rows, a different byte count, or a digest differing
                // even in letter case all throw. A successful return therefore holds one row per
                // required image in table order, with A before B for Duo.
                if (rows.Length != 1 || rows[0].Bytes != item.Bytes || rows[0].Sha256 != item.Hash)
                    throw new IOException("The matching full BOOTSEL install image is missing or changed: " + item.Name);
                images.Add(rows[0]);
            }
            return images;
        }

        /// <summary>
        /// Same row check as HardwareSettingsImages with a single fixed table. a8pico 1.6.46 needs
        /// one A8PicoCart-MPE.uf2 of 588288 bytes. a8duo 1.6.67 needs both Duo images plus matching
        /// FirmwareBuild and PeerBuild.
        /// </summary>
        private static List<BundleFile> NativeUsabilityImages(FirmwareOption option)
        {
            bool duo = option.Target == "a8duo";
            if (option.FirmwareBuild != (duo ? NativeUsabilityDuoApplication : NativeUsabilitySoloApplication) ||
                (duo && option.PeerBuild != NativeUsabilityDuoPeerApplication))
                throw new IOException("The protected-startup setup does not match the qualified firmware. Refresh the application components.");

            (string Name, long Bytes, string Hash)[] required = duo
                ? new[] {("A8PicoDuo-A.uf2", NativeUsabilityDuoAUf2Bytes, NativeUsabilityDuoAUf2),
                         ("A8PicoDuo-B.uf2", NativeUsabilityDuoBUf2Bytes, NativeUsabilityDuoBUf2)}
                : new[] {("A8PicoCart-MPE.uf2", NativeUsabilitySoloUf2Bytes, NativeUsabilitySoloUf2)};
            List<BundleFile> images = new List<BundleFile>();
            foreach (var item in required)
            {
                BundleFile[] rows = option.Files.Where(row => !row.DesktopOnly &&
                    Path.GetFileName(row.Destination).Equals(item.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (rows.Length != 1 || rows[0].Bytes != item.Bytes || rows[0].Sha256 != item.Hash)
                    throw new IOException("The matching full BOOTSEL install image is missing or changed: " + item.Name);
                images.Add(rows[0]);
            }
            return images;
        }

        /// <summary>
        /// Serves 1.6.38 for both targets and a8pico 1.6.39. For the Solo image, capture swaps in
        /// the runtime-capture build, digest and size (551424 instead of 535552 bytes). Duo always
        /// uses the generic set.
        /// </summary>
        private static List<BundleFile> GenericFirmwareImages(FirmwareOption option)
        {
            bool duo = option.Target == "a8duo";
            bool capture = !duo && RuntimeCaptureSolo(option);
            if (option.FirmwareBuild != (duo ? GenericDuoApplication :
                                        capture ? RuntimeCaptureSoloApplication : GenericSoloApplication) ||
                (duo && option.PeerBuild != GenericDuoPeerApplication))
                throw new IOException("The protected-startup setup does not match the qualified firmware. Refresh the application components.");

            (string Name, long Bytes, string Hash)[] required = duo
                ? new[] {("A8PicoDuo-A.uf2", GenericDuoAUf2Bytes, GenericDuoAUf2),
                         ("A8PicoDuo-B.uf2", GenericDuoBUf2Bytes, GenericDuoBUf2)}
                : new[] {("A8PicoCart-MPE.uf2", capture ? RuntimeCaptureSoloUf2Bytes : GenericSoloUf2Bytes,
                          capture ? RuntimeCaptureSoloUf2 : GenericSoloUf2)};
            List<BundleFile> images = new List<BundleFile>();
            foreach (var item in required)
            {
                BundleFile[] rows = option.Files.Where(row => !row.DesktopOnly &&
                    Path.GetFileName(row.Destination).Equals(item.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (rows.Length != 1 || rows[0].Bytes != item.Bytes || rows[0].Sha256 != item.Hash)
                    throw new IOException("The matching full BOOTSEL install image is missing or changed: " + item.Name);
                images.Add(rows[0]);
            }
            return images;
        }

        /// <summary>
        /// Returns the full install image rows for an option, or throws IOException when its
        /// version, builds or files differ from the pinned values. Hardware-settings releases are
        /// delegated; the rest use a table keyed by three flags.
        /// </summary>
        internal static List<BundleFile> InstallImages(FirmwareOption option)
        {
            if (HardwareSettings(option)) return HardwareSettingsImages(option);
            bool duo = option.Target == "a8duo";
            bool aligned = AlignedDuo(option);
            // current covers a8duo 1.6.7 and a8pico 1.5.8. native covers a8duo 1.6.8 and 1.5.9 and
            // a8pico 1.5.9. With neither flag set, the base digests apply: a8duo 1.6.1, a8pico
            // 1.5.6.
            bool current = (duo && option.FirmwareVersion == "1.6.7") ||
                           (!duo && option.FirmwareVersion == "1.5.8");
            bool native = (duo && (option.FirmwareVersion == "1.6.8" || aligned)) ||
                          (!duo && option.FirmwareVersion == "1.5.9");
            // Trace for a8duo 1.5.9: aligned and native are both true. A must be 607744 bytes with
            // AlignedDuoAUf2, and B must be 854016 bytes with AlignedDuoBUf2. Duo B has the same
            // required size in every case here.
            var required = duo
                ? new[] {
                    ("A8PicoDuo-A.uf2", current || native ? 607744L : 576512L, aligned ? AlignedDuoAUf2 :
                     native ? NativeDuoAUf2 : current ? CurrentDuoAUf2 : DuoAUf2),
                    ("A8PicoDuo-B.uf2", PreviousHardwareSettingsDuoBUf2Bytes,
                     aligned ? AlignedDuoBUf2 : native ? NativeDuoBUf2 : current ? CurrentDuoBUf2 : DuoBUf2)
                }
                : new[] {
                    ("A8PicoCart-MPE.uf2", current || native ? 497152L : 489472L,
                     native ? NativeSoloUf2 : current ? CurrentSoloUf2 : SoloUf2)
                };
            // The expected version is rebuilt from the flags and compared with the option's. For
            // example, a pico-arm option at a8duo 1.6.2 sets no flag, derives 1.6.1 and throws,
            // and any target other than a8duo or a8pico throws too. For aligned Duo, native is
            // also true, so the Native builds are expected.
            if (!RequiresConfirmation(option) ||
                (duo ? option.FirmwareVersion != (aligned ? "1.5.9" : native ? "1.6.8" : current ? "1.6.7" : "1.6.1") :
                       option.Target != "a8pico" || option.FirmwareVersion != (native ? "1.5.9" : current ? "1.5.8" : "1.5.6")) ||
                option.FirmwareBuild != (duo
                    ? (native ? NativeDuoApplication : current ? CurrentDuoApplication : DuoApplication)
                    : (native ? NativeSoloApplication : current ? CurrentSoloApplication : SoloApplication)) ||
                (duo && option.PeerBuild != (native ? NativeDuoPeerApplication : current ? CurrentDuoPeerApplication : DuoPeerApplication)))
                throw new IOException("The protected-startup setup does not match the qualified firmware. Refresh the application components.");

            // Same single-row, size and ordinal digest rule as the other tables, with the tuple
            // fields read positionally as name, bytes and digest.
            List<BundleFile> images = new List<BundleFile>();
            foreach (var item in required)
            {
                var matching = option.Files.Where(row => !row.DesktopOnly &&
                    Path.GetFileName(row.Destination).Equals(item.Item1,
                        StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matching.Length != 1 || matching[0].Bytes != item.Item2 || matching[0].Sha256 != item.Item3)
                    throw new IOException("The matching full BOOTSEL install image is missing or changed: " + item.Item1);
                images.Add(matching[0]);
            }
            return images;
        }

        /// <summary>
        /// Runs InstallImages only for its exceptions and discards the rows. Options that need no
        /// confirmation are not checked at all.
        /// </summary>
        internal static void ValidateOption(FirmwareOption option)
        {
            if (RequiresConfirmation(option)) InstallImages(option);
        }

        /// <summary>
        /// Builds the policy string stored in attestations and matched by IsConfirmed. Branch order
        /// matters because native-usability and generic versions also satisfy HardwareSettings.
        /// Solo 1.5.9, 1.6.14, 1.6.15, 1.6.20, 1.6.38, 1.6.39 and 1.6.46 all yield
        /// protected-startup-solo plus NativeSoloProtectedCode. A confirmation recorded under any
        /// of them therefore matches the others for the same card and device id.
        /// </summary>
        internal static string PolicyId(FirmwareOption option)
        {
            ValidateOption(option);
            if (NativeUsability(option))
                return option.Target == "a8duo"
                    ? "native-usability-a8duo:" + NativeUsabilityDuoProtectedCode + ":" + NativeUsabilityDuoPeerProtectedCode
                    : "protected-startup-solo:" + NativeUsabilitySoloProtectedCode;
            if (option.FirmwareVersion == GenericFirmwareVersion || RuntimeCaptureSolo(option))
                return option.Target == "a8duo"
                    ? "generic-firmware-a8duo:" + GenericDuoProtectedCode
                    : "protected-startup-solo:" + GenericSoloProtectedCode;
            // a8duo 1.6.14, 1.6.15 and 1.6.20 produce the same id as a8duo 1.5.9 below, so their
            // confirmations are interchangeable with each other and with 1.5.9.
            if (HardwareSettings(option))
                return option.Target == "a8duo"
                    ? "duo-numbering-rebase-1.5.9:" + NativeDuoProtectedCode
                    : "protected-startup-solo:" + NativeSoloProtectedCode;
            if (AlignedDuo(option))
                return "duo-numbering-rebase-1.5.9:" + NativeDuoProtectedCode;
            // Any non-a8duo target lands here. When confirmation is required, ValidateOption has
            // already thrown for targets other than a8pico.
            if (option.Target != "a8duo")
                return "protected-startup-solo:" + (option.FirmwareVersion == "1.5.9"
                    ? NativeSoloProtectedCode : option.FirmwareVersion == "1.5.8"
                        ? CurrentSoloProtectedCode : SoloProtectedCode);
            // Remaining Duo versions map as follows: 1.6.8 to native, 1.6.7 to current, anything
            // else to the base code.
            return "protected-startup-duo-a:" + (option.FirmwareVersion == "1.6.8"
                ? NativeDuoProtectedCode : option.FirmwareVersion == "1.6.7"
                    ? CurrentDuoProtectedCode : DuoProtectedCode);
        }

        /// <summary>
        /// Requires a live report with firmware identity for the option's own platform, a non-blank
        /// card identity, a device id of exactly 16 hex digits, and a ready recovery state. Duo
        /// also needs a ready peer. Since Platform must equal the target, the Device that
        /// CreateAttestation stores equals the reported platform.
        /// </summary>
        private static bool LiveIdentity(FirmwareOption option, FirmwareReport report,
            string cardIdentity)
        {
            return report != null && report.Live && report.HasFirmwareIdentity &&
                   report.Get("Platform") == option.Target && !string.IsNullOrWhiteSpace(cardIdentity) &&
                   Regex.IsMatch(report.Get("DeviceId"), @"^[0-9a-fA-F]{16}$") &&
                   Ready(report.Get("RecoveryState")) &&
                   (option.Target != "a8duo" || Ready(report.Get("PeerState")));
        }

        /// <summary>
        /// Exact, case-sensitive match against three accepted values. Any other string, including a
        /// differently cased one, is not ready.
        /// </summary>
        private static bool Ready(string value)
        {
            return value == "ready" || value == "normal" || value == "committed";
        }

        /// <summary>
        /// Options that need no confirmation count as confirmed without looking at the report.
        /// Otherwise ValidateOption may throw rather than return false, and a failed live identity
        /// or a null list returns false.
        /// </summary>
        internal static bool IsConfirmed(FirmwareOption option, FirmwareReport report,
            string cardIdentity, IEnumerable<BootselAttestation> confirmations)
        {
            if (!RequiresConfirmation(option)) return true;
            ValidateOption(option);
            if (!LiveIdentity(option, report, cardIdentity) || confirmations == null)
                return false;
            // Only Duo 1.5.9 checks report.Matches and the peer version here. IsCurrent and
            // CreateAttestation apply those checks to every Duo release.
            if (AlignedDuo(option) && (!report.Matches(option) ||
                report.Get("PeerVersion") != option.FirmwareVersion))
                return false;
            string policy = PolicyId(option);
            DateTime time;
            // One matching attestation is enough. Device and card identity compare exactly, the
            // device id ignores case, and ConfirmedUtc only has to parse; the parsed time is never
            // compared, so a record's age does not matter.
            return confirmations.Any(row => row != null && row.Evidence == Evidence &&
                row.Device == option.Target && row.CardIdentity == cardIdentity &&
                string.Equals(row.DeviceId, report.Get("DeviceId"), StringComparison.OrdinalIgnoreCase) &&
                row.PolicyId == policy &&
                DateTime.TryParse(row.ConfirmedUtc, out time));
        }

        /// <summary>
        /// The report must match the option in every case. When confirmation is required, a Duo
        /// report must also show the peer at the same version, and a stored confirmation must
        /// apply. Because IsConfirmed can throw through ValidateOption, this method can throw too.
        /// </summary>
        internal static bool IsCurrent(FirmwareOption option, FirmwareReport report,
            string cardIdentity, IEnumerable<BootselAttestation> confirmations)
        {
            return report != null && report.Matches(option) &&
                   (!RequiresConfirmation(option) ||
                    (report.Get("Platform") != "a8duo" ||
                     report.Get("PeerVersion") == option.FirmwareVersion) &&
                    IsConfirmed(option, report, cardIdentity, confirmations));
        }

        /// <summary>
        /// Returns null before any validation when the user did not confirm. Otherwise it throws
        /// IOException unless the option needs confirmation, passes ValidateOption, and the report
        /// shows the cartridge the user was asked about.
        /// </summary>
        internal static BootselAttestation CreateAttestation(FirmwareOption option, FirmwareReport report,
            string cardIdentity, string expectedDeviceId, string expectedCardIdentity, bool confirmed,
            CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (!confirmed) return null;
            if (!RequiresConfirmation(option))
                throw new IOException("This firmware does not require protected-startup confirmation.");
            ValidateOption(option);
            // cardIdentity must equal expectedCardIdentity, and the reported device id must equal
            // expectedDeviceId ignoring case, so a cartridge swapped between prompt and
            // confirmation is refused. The report conditions cover everything IsConfirmed checks
            // on the report, including the peer version it tests only for Duo 1.5.9.
            if (!LiveIdentity(option, report, cardIdentity) || cardIdentity != expectedCardIdentity ||
                !Regex.IsMatch(expectedDeviceId ?? "", @"^[0-9a-fA-F]{16}$") ||
                !string.Equals(report.Get("DeviceId"), expectedDeviceId, StringComparison.OrdinalIgnoreCase) ||
                !report.Matches(option) || option.Target == "a8duo" &&
                report.Get("PeerVersion") != option.FirmwareVersion)
                throw new IOException("Connect the same cartridge after installing the matching full BOOTSEL image(s), refresh, and confirm again. Its live firmware, both Duo builds and ready recovery state must match this release.");
            // Checked again so that a cancellation requested while validation ran produces no
            // record.
            cancel.ThrowIfCancellationRequested();
            return new BootselAttestation {
                Device = option.Target,
                CardIdentity = cardIdentity,
                DeviceId = report.Get("DeviceId").ToLowerInvariant(),
                PolicyId = PolicyId(option),
                Evidence = Evidence,
                ConfirmedUtc = DateTime.UtcNow.ToString("o")
            };
        }

        /// <summary>
        /// Options needing confirmation are validated first, so a changed bundle throws instead of
        /// producing a prompt. Duo wording names both boards; every other target gets the Solo
        /// wording, followed by a shared CRLF-separated paragraph.
        /// </summary>
        internal static string ConfirmationText(FirmwareOption option)
        {
            ValidateOption(option);
            return (option.Target == "a8duo"
                ? "I completed BOOTSEL installation of the matching full factory firmware on BOTH Library A / U1 and Library B / U2."
                : "I completed BOOTSEL installation of the matching full factory firmware on this A8PicoCart / Solo.") +
                   "\r\n\r\nConfirm only after the full installation and reconnecting this cartridge. Copying to normal storage or opening an update in HamsterOS does not qualify. This saves your confirmation on this computer for this cartridge; Power Engine cannot detect the protected startup code. The running firmware and matching Duo peer will be checked again.";
        }
    }
}
