/*
 * These tests build .kufl images with KuflBuilder, parse them with HexFile, and compare what
 * HexFile reports with what the builder wrote, for both CPUs. The comparisons cover the target
 * CPU, app and boot versions and types, how each block splits into sectors, the counts of
 * non-erased sections, and the section data with C28 bytes restored. Separate tests check that a
 * wrong block marker or an unknown CPU name makes the constructor throw. Using declarations
 * dispose each builder, which deletes its temp file.
 */
using System;
using System.IO;
using System.Linq;
using Ixbelio.DevicesAsync;
using Xunit;
using Block = GalveLix.Tests.KuflBuilder.Block;

namespace GalveLix.Tests
{
    public class HexFileTests
    {
        /// <summary>
        /// The second case uses the largest ushort major, a build of 258 that needs both bytes, and
        /// a 20-character type. That type overruns its 16-byte section and spills into the next
        /// one. Boot versions 0x01020304 and 0x10000 exercise all four bytes of those fields.
        /// </summary>
        [Theory]
        [InlineData(Cpu.F28M35H52C1, "Scanner", 1, 2, 3, 'b')]
        [InlineData(Cpu.F28M36P63C2, "TransducerController", 65535, 0, 258, 'z')] // type spans sections 0 and 1
        public void ReadsCpuAppVersionAndBootVersions(Cpu cpu, string type, int major, int minor, int build, char sub)
        {
            using var kufl = new KuflBuilder
            {
                Cpu = cpu, AppType = type, Major = (ushort)major, Minor = (ushort)minor, Build = (ushort)build, Subversion = sub,
                BootAVersion = 0x01020304, BootASubversion = 5, BootBVersion = 9, BootBSubversion = 0x10000,
                BootAType = "BootLdrA", BootBType = "BootLdrB",
            };

            var hex = new HexFile(kufl.Write());

            Assert.Equal(cpu, hex.TargetCpu);
            Assert.Equal(type, hex.AppFirmwareType);
            var v = hex.AppVersion.Value;
            Assert.Equal((major, minor, build, sub, type), ((int)v.Major, (int)v.Minor, (int)v.Build, v.Subversion, v.AppType));
            Assert.Equal((BootLoaderLocation.BootA, 0x01020304, 5), (hex.BootAVersion.Location, hex.BootAVersion.Version, hex.BootAVersion.Subversion));
            Assert.Equal((BootLoaderLocation.BootB, 9, 0x10000), (hex.BootBVersion.Location, hex.BootBVersion.Version, hex.BootBVersion.Subversion));
            Assert.Equal(("BootLdrA", "BootLdrB"), (hex.BootAType, hex.BootBType));
        }

        /// <summary>
        /// Expected counts for F28M35 are traced with 16-byte sections. Sector N runs from 0x200030
        /// to 0x204000, giving 0x3FD0 / 16 = 1021 sections. Sector A runs from 0x27C000 to
        /// 0x280000, giving 1024 sections. Sector F runs from 0x250000 to 0x260000, giving 4096
        /// sections. The F28M36 numbers follow the same way; for example, N gives 0x7FD0 / 16 =
        /// 2045.
        /// </summary>
        [Theory]
        [InlineData(Cpu.F28M35H52C1, 1021, 0x204000u, 1024, 0x27C000u, 4096)]
        [InlineData(Cpu.F28M36P63C2, 2045, 0x208000u, 2048, 0x2F8000u, 8192)]
        public void SplitsEachBlockIntoTheSectorsOfTheCpu(Cpu cpu, int sectionsInN, uint startOfM, int sectionsInA, uint startOfA, int sectionsInF)
        {
            using var kufl = new KuflBuilder { Cpu = cpu };

            var hex = new HexFile(kufl.Write());

            foreach (var sectors in new[] { hex.M3AppSectors, hex.BootASectors, hex.BootBSectors })
            {
                Assert.Equal(14, sectors.Count);
                // All three M3-side blocks share one address map, and each starts at 0x200030 in
                // sector N.
                Assert.Equal((sectionsInN, 0x200030u), (sectors[0].Sections.Count, sectors[0].Sections[0].Address));
                Assert.Equal(startOfM, sectors[1].Sections[0].Address);
                Assert.Equal((sectionsInA, startOfA), (sectors[13].Sections.Count, sectors[13].Sections[0].Address));
                // Index 8 is sector F, counting N as 0.
                Assert.Equal(sectionsInF, sectors[8].Sections.Count);
            }
            Assert.Equal(14, hex.C28AppSectors.Count);
            // C28 addresses count words, so they advance by 8 per 16-byte section. Sector N spans
            // 0x2000 / 8 = 1024 sections.
            Assert.Equal((1024, 0x100000u), (hex.C28AppSectors[0].Sections.Count, hex.C28AppSectors[0].Sections[0].Address));
            Assert.Equal((1024, 0x13E008u), (hex.C28AppSectors[13].Sections.Count, hex.C28AppSectors[13].Sections[1].Address));
        }

        [Theory]
        [InlineData(Cpu.F28M35H52C1)]
        [InlineData(Cpu.F28M36P63C2)]
        public void CountsTheSectionsThatAreNotErased(Cpu cpu)
        {
            using var kufl = new KuflBuilder { Cpu = cpu }
                .Fill(Block.M3App, 'N', 3).Fill(Block.M3App, 'B', 5, 100).Fill(Block.M3App, 'A', 1, 4)
                .Fill(Block.C28App, 'N', 7).Fill(Block.C28App, 'A', 2, 1000)
                .Fill(Block.BootA, 'F', 10, 3).Fill(Block.BootA, 'D', 2)
                .Fill(Block.BootB, 'E', 4, 3);

            var hex = new HexFile(kufl.Write());

            // The version and type fields add sections 0, 2 and 3 of app sector A (the short type
            // "Scanner" leaves section 1 erased) and 0-2 of each boot sector.
            Assert.Equal(3 + 3 + 5 + 1, hex.NumFullAppM3Sections);
            // This adds sections 0 to 6 of sector N and sections 1000 and 1001 of sector A. No
            // version fields live in the C28 block.
            Assert.Equal(7 + 2, hex.NumFullAppC28Sections);
            // This is the sum of the M3 and C28 app counts: 12 + 9.
            Assert.Equal(21, hex.NumFullAppSections);
            // Fills that start at section 3 sit just past the boot fields in sections 0 to 2, so
            // they do not overlap.
            Assert.Equal(3 + 10 + 2, hex.NumFullBootASections);
            Assert.Equal(3 + 4, hex.NumFullBootBSections);
            Assert.Equal(5, hex.M3AppSectors[M3FlashSector.GetSectorNum('B')].NumFullSections);
            // Sector C was never filled, so it is entirely erased.
            Assert.True(hex.M3AppSectors[M3FlashSector.GetSectorNum('C')].IsEmpty);
        }

        [Fact]
        public void ReturnsEverySectionAsWrittenWithC28BytePairsSwappedBack()
        {
            // FillApp(2) plus one BootB fill give every block some non-erased data.
            using var kufl = new KuflBuilder { Cpu = Cpu.F28M36P63C2 }.FillApp(2).Fill(Block.BootB, 'E', 1, 3);
            var path = kufl.Write();

            var hex = new HexFile(path);

            var read = new[] { (Block.M3App, hex.M3AppSectors), (Block.C28App, hex.C28AppSectors), (Block.BootA, hex.BootASectors), (Block.BootB, hex.BootBSectors) };
            foreach (var (block, sectors) in read)
                for (var s = 0; s < 14; s++)
                {
                    // Addresses and bytes of every section of all 14 sectors must match the
                    // builder's Image.
                    Assert.Equal(kufl.Image[block][s].Select(x => x.Address), sectors[s].Sections.Select(x => x.Address));
                    Assert.Equal(kufl.Image[block][s].Select(x => x.Data), sectors[s].Sections.Select(x => x.Data));
                }
            // The file holds C28 data with each byte pair swapped; HexFile gives it back in order.
            var c28 = hex.C28AppSectors[C28FlashSector.GetSectorNum('K')].Sections[1].Data;
            Assert.Equal(KuflBuilder.Pattern(Block.C28App, 3, 1), c28);
            var swapped = new byte[16];
            for (var j = 0; j < 16; j += 2)
                (swapped[j], swapped[j + 1]) = (c28[j + 1], c28[j]);
            var file = File.ReadAllBytes(path);
            // The swapped form is found in the file and the in-order form is not, which shows
            // HexFile swapped each pair back. Pattern is unique per section, so the match cannot
            // come from elsewhere.
            Assert.True(file.AsSpan().IndexOf(swapped) >= 0);
            Assert.True(file.AsSpan().IndexOf(c28) < 0);
        }

        // A wrong marker leaves that block's list and the later ones null; the constructor then
        // indexes a null list, so no HexFile can be had for such a file.
        [Theory]
        [InlineData(Block.M3App, "__M4__")]
        [InlineData(Block.C28App, "__C2X__")]
        [InlineData(Block.BootA, "__BOOTX__")]
        [InlineData(Block.BootB, "__BOOTA__")]
        public void WrongBlockMarkerMakesTheConstructorThrow(Block block, string marker)
        {
            using var kufl = new KuflBuilder();
            // Only one marker is changed per case. The BootB case uses "__BOOTA__", which is the
            // valid marker of another block.
            kufl.Markers[block] = marker;

            Assert.Throws<NullReferenceException>(() => new HexFile(kufl.Write()));
        }

        /// <summary>
        /// The cases are an unknown name, a known name in the wrong case, and an empty name, which
        /// leaves only ":" as the header.
        /// </summary>
        [Theory]
        [InlineData("F28M99X")]
        [InlineData("f28m35h52c1")]
        [InlineData("")]
        public void UnknownCpuNameMakesTheConstructorThrow(string name)
        {
            using var kufl = new KuflBuilder { CpuName = name };

            Assert.Throws<NullReferenceException>(() => new HexFile(kufl.Write()));
        }
    }
}
