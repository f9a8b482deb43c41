/*
 * Builds a minimal ISO9660 image by hand and checks that Disc reads its SYSTEM.CNF, and that
 * Prepare, given an image that is not the catalog's, fails without leaving an install behind or
 * touching a folder it does not own. Image fills in only the volume descriptor, the root directory
 * and the CNF sector, and lets each test vary the CNF text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace TekkenTagNativeRecomp.Launcher.Checks;

/// <summary>SELECT ISO: Disc reading a small ISO9660 image, and Service.Prepare refusing it or its destination.</summary>
public class SelectIsoTests
{
    const string Cnf = "BOOT2 = cdrom0:\\SLUS_200.01;1\r\nVER = 2.00\r\nVMODE = NTSC\r\n";

    /// <summary>Sectors of 2048 bytes: the primary volume descriptor at 16, the root directory at 18,
    /// SYSTEM.CNF at 19 and the boot file at 20.</summary>
    static string Image(Temp t, string cnf = Cnf)
    {
        // 21 sectors of 2048 bytes, 43008 in all, left zeroed so the boot file at sector 20 is 64
        // zero bytes.
        var image = new byte[21 * 2048];
        int pvd = 16 * 2048;
        image[pvd] = 1; Encoding.ASCII.GetBytes("CD001").CopyTo(image, pvd + 1); image[pvd + 6] = 1;
        // The root directory record starts at byte 156 of the descriptor, so its extent sector
        // sits at 158 and its data length at 166, both written as little-endian bytes.
        BitConverter.GetBytes(18u).CopyTo(image, pvd + 158); BitConverter.GetBytes(2048u).CopyTo(image, pvd + 166);
        var cnfBytes = Encoding.ASCII.GetBytes(cnf);
        cnfBytes.CopyTo(image, 19 * 2048);
        int offset = 18 * 2048;
        foreach (var (name, lba, size) in new[] { ("SYSTEM.CNF;1", 19u, (uint)cnfBytes.Length), ("SLUS_200.01;1", 20u, 64u) })
        {
            // 33 fixed bytes plus the name, plus a pad byte when the name length is even so that
            // every record keeps an even size: both names give 46 (12 + 1 and 13).
            int length = 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);
            image[offset] = (byte)length;
            BitConverter.GetBytes(lba).CopyTo(image, offset + 2); BitConverter.GetBytes(size).CopyTo(image, offset + 10);
            image[offset + 32] = (byte)name.Length; Encoding.ASCII.GetBytes(name).CopyTo(image, offset + 33);
            offset += length;
        }
        string path = t["disc.iso"];
        File.WriteAllBytes(path, image);
        return path;
    }

    [Fact]
    public void DiscReadsSystemCnfAndRefusesOneWithoutBoot2()
    {
        using var t = new Temp();
        using (var disc = new Disc(Image(t)))
        {
            // The serial comes from the BOOT2 path, where SLUS_200.01 reads as SLUS-20001.
            Assert.Equal("SLUS-20001", disc.Serial);
            Assert.Equal("2.00", disc.Version);
        }
        var noBoot = Image(t, "BOOT = cdrom0:\\SLUS_200.01;1\r\nVER = 2.00\r\n");
        Assert.Throws<InvalidDataException>(() => new Disc(noBoot));
    }

    [Fact]
    public void PrepareVerifiesThenRefusesAnotherImageLeavingNothing()
    {
        using var t = new Temp();
        var iso = Image(t);
        var progress = new List<int>();
        var target = t["data/Installation"];
        Assert.Throws<InvalidDataException>(() => new Service(new Store(t["data"])).Prepare(iso, target, progress.Add, CancellationToken.None));
        // Verification reports up to 100 before the refusal, and comparing against a sorted copy
        // shows the values never decreased.
        Assert.Equal(100, progress.Last());
        Assert.Equal(progress.OrderBy(x => x), progress);
        Assert.False(File.Exists(Path.Combine(target, "installation-v1.json")));
        Assert.False(Directory.Exists(Path.Combine(target, "resources")));
    }

    [Fact]
    public void PrepareRefusesAFolderOfOtherFilesAndALinkedFolder()
    {
        using var t = new Temp();
        var iso = Image(t);
        var service = new Service(new Store(t["data"]));
        var personal = t["personal"];
        Directory.CreateDirectory(personal);
        File.WriteAllText(Path.Combine(personal, "keep.txt"), "keep");
        Assert.Throws<IOException>(() => service.Prepare(iso, personal, null, CancellationToken.None));
        Assert.Equal("keep", File.ReadAllText(Path.Combine(personal, "keep.txt")));

        Directory.CreateDirectory(t["real"]);
        // The target lies under a symbolic link, and the refusal must leave the real folder empty.
        Directory.CreateSymbolicLink(t["link"], t["real"]);
        Assert.Throws<IOException>(() => service.Prepare(iso, Path.Combine(t["link"], "Installation"), null, CancellationToken.None));
        Assert.Empty(Directory.EnumerateFileSystemEntries(t["real"]));
    }
}
