/*
 * Tests the scan engine on a folder laid out like a new user's Downloads, signature files read from
 * disk (good and malformed), the explainer's general text, and scan, quarantine and restore chained
 * as the Protection tab chains them, for one file and for two files of one name.
 */
using System.Security.Cryptography;
using System.Text;
using SelveFen.Core.Abstractions;
using SelveFen.Core.Quarantine;
using SelveFen.Core.Scan;
using SelveFen.Core.Vault;

namespace SelveFen.Tests;

public sealed class ScanTests : IDisposable
{
    /// <summary>
    /// The EICAR antivirus test string; the default signature set reports it as known-bad, and the
    /// SHA-256 check in the first test fixes its exact characters.
    /// </summary>
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    /// <summary>
    /// Each test instance gets its own temp folder under a fresh GUID, so tests never see one
    /// another's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sf-scan-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private string Downloads => Path.Combine(_root, "Downloads");

    /// <summary>
    /// Creates any parent folders first, so nested paths such as old\HOW_TO_DECRYPT.txt work. It
    /// returns the full path so tests can compare it with ScanFinding.File.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(Downloads, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Answers by file name: Valid for setup.exe, NotValid for the listed names, Unknown otherwise.</summary>
    private sealed class NameChecker(params string[] notValid) : IAuthenticodeChecker
    {
        /// <summary>
        /// Only the file name is checked, never the content. So a NotValid name still needs the
        /// engine's own size and extension rules before it is reported.
        /// </summary>
        public AuthenticodeStatus Check(string filePath) => Path.GetFileName(filePath) switch
        {
            "setup.exe" => AuthenticodeStatus.Valid,
            var name when notValid.Contains(name) => AuthenticodeStatus.NotValid,
            _ => AuthenticodeStatus.Unknown,
        };
    }

    /// <summary>
    /// Sorting is ordinal, so upper-case names come before lower-case ones. For example, 'H' (72)
    /// and 'R' (82) sort ahead of 'e' (101), which is why README_RESTORE.txt leads the expected
    /// list and HOW_TO_DECRYPT.txt is inserted at index 0.
    /// </summary>
    private static List<(string, ScanFindingKind)> Summary(IEnumerable<ScanFinding> findings) =>
        findings.Select(f => (Path.GetFileName(f.File), f.Kind)).OrderBy(p => p.Item1, StringComparer.Ordinal).ToList();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ScanPath_DownloadsFolder_ReportsEachPlantedFileOnceAndNothingClean(bool recursive)
    {
        // Pins the constant. If a character of Eicar changed, the hash would no longer match the
        // built-in signature and the known-bad expectations below would fail for the wrong reason.
        Assert.Equal("275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f",
            Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(Eicar))).ToLowerInvariant());
        var eicar = Write("eicar.com", Eicar);
        // This file is unsigned and small, yet only DoubleExtension is expected, so each file
        // yields one finding and the double-extension rule wins.
        Write("invoice.pdf.exe", "MZ unsigned too, but the double extension comes first");
        Write("tool.exe", "MZ small unsigned");
        Write("README_RESTORE.txt", "ALL YOUR FILES HAVE BEEN ENCRYPTED! Pay in bitcoin.");
        Write("start.bat", "@echo off\r\npowershell -NoP -EncodedCommand SQBFAFgAIAAoAE4AZQB3AC0ATwBi");
        // This file sits in a subfolder, so it is reported only when recursive is true.
        Write(Path.Combine("old", "HOW_TO_DECRYPT.txt"), "To decrypt your files, write to us.");
        // Clean: documents, a signed installer, an exe whose signature cannot be checked, and an
        // unsigned exe too big for the small-executable rule.
        Write("report.pdf", "%PDF-1.7 quarterly report");
        Write("holiday.jpg", "\xFF\xD8\xFF\xE0 JFIF");
        Write("setup.exe", "MZ signed installer");
        // Unknown signature status does not count as unsigned, so this file stays clean.
        Write("helper.exe", "MZ signature unknown");
        // Exactly SmallExecutableMaxBytes zero bytes and NotValid, yet clean. This shows the
        // small-executable rule needs a size strictly below the limit.
        File.WriteAllBytes(Path.Combine(Downloads, "big.exe"), new byte[ScanEngine.SmallExecutableMaxBytes]);
        // Contains "encrypt" but no ransom-note phrase, so plain mentions must not trigger the
        // note rule.
        Write(Path.Combine("old", "notes.txt"), "Meeting notes: encrypt the backups.");
        var engine = new ScanEngine(SignatureSet.CreateDefault(), new NameChecker("tool.exe", "invoice.pdf.exe", "big.exe"));

        var findings = engine.ScanPath(Downloads, recursive);

        var expected = new List<(string, ScanFindingKind)>
        {
            ("README_RESTORE.txt", ScanFindingKind.RansomwareNoteContent),
            ("eicar.com", ScanFindingKind.KnownBadFile),
            ("invoice.pdf.exe", ScanFindingKind.DoubleExtension),
            ("start.bat", ScanFindingKind.EncodedCommandContent),
            ("tool.exe", ScanFindingKind.SmallUnsignedExecutable),
        };
        // Ordinal order puts 'H' before 'R', so the nested note goes first.
        if (recursive) expected.Insert(0, ("HOW_TO_DECRYPT.txt", ScanFindingKind.RansomwareNoteContent));
        Assert.Equal(expected, Summary(findings));
        var known = findings.Single(f => f.File == eicar);
        Assert.Equal(("EICAR-Test-File", ScanSeverity.High), (known.Threat, known.Severity));
        Assert.Equal(ScanSeverity.Medium, findings.Single(f => f.Kind == ScanFindingKind.SmallUnsignedExecutable).Severity);
        // The note is written in capitals but the reason holds the phrase in lower case, so the
        // content match ignores case.
        Assert.Contains("your files have been encrypted", findings.Single(f => f.File.EndsWith("README_RESTORE.txt")).Reason);
        // Scanning a single file path, not a folder, must give the same known-bad result.
        Assert.Equal(ScanFindingKind.KnownBadFile, Assert.Single(engine.ScanPath(eicar)).Kind);
    }

    [Fact]
    public void ScanPath_SkipsAFileItCannotRead()
    {
        Write("eicar.com", Eicar);
        var locked = Write("locked.com", Eicar);
        var engine = new ScanEngine(SignatureSet.CreateDefault(), new NameChecker());

        // The file is held open with FileShare.None during the scan. Only eicar.com is expected,
        // so a file that cannot be read is passed over and the rest of the scan still completes.
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Equal([("eicar.com", ScanFindingKind.KnownBadFile)], Summary(engine.ScanPath(Downloads)));
        }
    }

    [Fact]
    public void Load_WrittenFile_IsWhatTheScanUses()
    {
        // Convert.ToHexString gives upper-case hex, so loading and matching must accept upper-case
        // digests.
        var badHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("bad bytes")));
        var path = Path.Combine(_root, "signatures.json");
        Directory.CreateDirectory(_root);
        // In a $$ raw string, {{badHash}} is interpolated and single braces stay literal JSON.
        File.WriteAllText(path, $$"""
            { "hashes": [ { "sha256": "{{badHash}}", "threat": "Test-Bad" } ],
              "patterns": [ { "name": "Marker", "pattern": "evil marker", "kind": "OtherContentPattern", "severity": "High" } ] }
            """);
        Write("bad.bin", "bad bytes");
        // The pattern is lower case and the file is upper case, so loaded patterns also match
        // regardless of case.
        Write("marker.txt", "this holds an EVIL MARKER");
        // eicar.com is not reported, which shows the loaded set replaces the defaults rather than
        // adding to them.
        Write("eicar.com", Eicar);
        var engine = new ScanEngine(SignatureSet.Load(path), new NameChecker());

        var findings = engine.ScanPath(Downloads);

        Assert.Equal([("bad.bin", ScanFindingKind.KnownBadFile), ("marker.txt", ScanFindingKind.OtherContentPattern)], Summary(findings));
        // Ordinal order of full paths puts bad.bin before marker.txt, matching the threat names in
        // order.
        Assert.Equal(["Test-Bad", "Marker"], findings.OrderBy(f => f.File, StringComparer.Ordinal).Select(f => f.Threat));
        Assert.All(findings, f => Assert.Equal(ScanSeverity.High, f.Severity));
    }

    /// <summary>
    /// The cases, in order: not JSON, JSON null, patterns missing, a hash that is too short and has
    /// no threat, an unknown kind, a hash-only kind used as a pattern, and severity missing. Every
    /// one must surface as InvalidDataException, not a JSON parser exception.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("""{ "hashes": [] }""")]
    [InlineData("""{ "hashes": [ { "sha256": "ab" } ], "patterns": [] }""")]
    [InlineData("""{ "hashes": [], "patterns": [ { "name": "x", "pattern": "y", "kind": "Bogus", "severity": "High" } ] }""")]
    [InlineData("""{ "hashes": [], "patterns": [ { "name": "x", "pattern": "y", "kind": "KnownBadFile", "severity": "High" } ] }""")]
    [InlineData("""{ "hashes": [], "patterns": [ { "name": "x", "pattern": "y", "kind": "OtherContentPattern" } ] }""")]
    public void Load_MalformedFile_Throws(string json)
    {
        var path = Path.Combine(_root, "signatures.json");
        Directory.CreateDirectory(_root);
        File.WriteAllText(path, json);

        Assert.Throws<InvalidDataException>(() => SignatureSet.Load(path));
    }

    [Fact]
    public void Explain_GivesEachKindItsOwnTextAndTheRestTheGeneralOne()
    {
        const string reason = "It matched rule X.";
        // Every finding shares the same reason text, so the test can check that each explanation
        // embeds it.
        ScanFindingExplanation For(ScanFindingKind kind) =>
            ScanFindingExplainer.Explain(new ScanFinding("a.txt", "T", reason, ScanSeverity.Medium, kind));
        var general = For(ScanFindingKind.UnrecognizedFinding);
        var own = Enum.GetValues<ScanFindingKind>().Where(k => k != ScanFindingKind.UnrecognizedFinding).Select(For).ToList();

        // An undefined enum value must fall back to the same explanation as UnrecognizedFinding.
        Assert.Equal(general, For((ScanFindingKind)99));
        // The distinct count equals own.Count + 1 only if every kind's title differs from all the
        // others and from the general title.
        Assert.Equal(own.Count + 1, own.Select(e => e.Title).Append(general.Title).Distinct().Count());
        Assert.All(own.Append(general), e => Assert.Contains(reason, e.FullText));
    }

    [Fact]
    public void ScanQuarantineRestore_AsTheProtectionTabChainsThem()
    {
        var eicar = Write("eicar.com", Eicar);
        Write("letter.txt", "Dear Sam");
        var original = File.ReadAllBytes(eicar);
        var engine = new ScanEngine(SignatureSet.CreateDefault(), new NameChecker());
        var vault = new VaultService(new FileKeyProtector(), Path.Combine(_root, "Vault", ".masterkey"));
        var quarantine = new QuarantineService(vault, Path.Combine(_root, "Vault", "Quarantine"));

        // Non-recursive, with letter.txt clean, so the single finding is eicar.com.
        var finding = Assert.Single(engine.ScanPath(Downloads, false));
        quarantine.QuarantineFile(finding.File, finding.Threat, finding.Reason);

        Assert.False(File.Exists(eicar));
        var record = Assert.Single(quarantine.ListQuarantined());
        // The record stores the original as a full path, together with the threat and reason
        // passed in.
        Assert.Equal((Path.GetFullPath(eicar), "EICAR-Test-File", finding.Reason), (record.Original, record.Threat, record.Reason));
        // Whatever is written into the quarantine folder must not itself match a signature.
        Assert.Empty(engine.ScanPath(quarantine.QuarantineDirectory));

        quarantine.Restore(record.Quarantined);

        // Restore must bring back the original bytes exactly, at the original path.
        Assert.Equal(original, File.ReadAllBytes(eicar));
        Assert.Empty(quarantine.ListQuarantined());
    }

    [Fact]
    public void QuarantineSelected_TwoSameNamedFilesBackToBack_BothListAndBothRestore()
    {
        // Two files with the same name in different folders. Quarantining them back to back must
        // not let the second overwrite the first.
        var files = new[] { Write("eicar.com", Eicar), Write(Path.Combine("old", "eicar.com"), Eicar) };
        var engine = new ScanEngine(SignatureSet.CreateDefault(), new NameChecker());
        var vault = new VaultService(new FileKeyProtector(), Path.Combine(_root, "Vault", ".masterkey"));
        var quarantine = new QuarantineService(vault, Path.Combine(_root, "Vault", "Quarantine"));

        foreach (var finding in engine.ScanPath(Downloads, true))
            quarantine.QuarantineFile(finding.File, finding.Threat, finding.Reason);

        var records = quarantine.ListQuarantined();
        Assert.Equal(files.Select(Path.GetFullPath).OrderBy(p => p), records.Select(r => r.Original).OrderBy(p => p));
        foreach (var record in records)
            quarantine.Restore(record.Quarantined);
        Assert.All(files, f => Assert.Equal(Eicar, File.ReadAllText(f)));
        // Checks only the top level of the quarantine folder; after both restores no stored file
        // may remain there.
        Assert.Empty(Directory.GetFiles(quarantine.QuarantineDirectory));
    }
}
