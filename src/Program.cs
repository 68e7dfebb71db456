/*
 * Downloads, verifies and installs a release package. FetchRelease fetches a small JSON manifest
 * and its detached signature from Config.Bootstrap, checks the RSA-SHA256 signature against
 * Config.PublicKeyXml on the raw bytes, then parses the manifest into a Release and range-checks
 * it. Install takes that Release and starts or resumes the archive download into a partial file
 * named after its hash. It then checks the whole-file SHA-256, scans every tar header into Entry
 * records, and only then extracts them into a new folder that holds an incomplete-install marker
 * until the end. Main runs the self tests, an offline manifest check that writes PASS or FAIL to a
 * text file, or the MainForm window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PublicDownloader
{
    /// <summary>
    /// Shape of the signed manifest. Every member is marked required, so JSON missing any of them
    /// fails inside Parse before ValidateRelease applies its limits.
    /// </summary>
    [DataContract]
    internal sealed class Release
    {
        [DataMember(IsRequired = true)] public int schema;
        [DataMember(IsRequired = true)] public string version;
        [DataMember(IsRequired = true)] public string archiveUrl;
        /// <summary>
        /// Expected archive length in bytes; ValidateRelease allows 1 up to 21474836480 (20 GiB),
        /// and Download and Scan use it as a hard ceiling.
        /// </summary>
        [DataMember(IsRequired = true)] public long archiveSize;
        [DataMember(IsRequired = true)] public string archiveSha256;
        [DataMember(IsRequired = true)] public string root;
        [DataMember(IsRequired = true)] public int files;
    }

    /// <summary>
    /// Written by Install as instalacao-verificada.json into the finished folder, after extraction
    /// and the executable check succeed.
    /// </summary>
    [DataContract]
    internal sealed class LocalRecord
    {
        [DataMember] public string version;
        [DataMember] public string destination;
        [DataMember] public string sha256;
    }

    /// <summary>
    /// One tar header accepted by Scan. Offset is the stream position of the entry's data just
    /// after its 512-byte header, and Size excludes the padding up to the next block; Extract seeks
    /// to Offset and copies Size bytes.
    /// </summary>
    internal sealed class Entry
    {
        public string Name;
        public bool Directory;
        public long Size;
        public long Offset;
    }

    internal static class Engine
    {
        /// <summary>
        /// Serializer errors, such as malformed JSON or a missing required member, propagate to the
        /// caller unchanged.
        /// </summary>
        public static T Parse<T>(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        public static byte[] Json<T>(T value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Every validation failure becomes an InvalidDataException carrying the message, which is
        /// the text Main writes out on failure.
        /// </summary>
        public static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }

        /// <summary>
        /// Redirects are off, so a response can only come from the exact URL checked here. Identity
        /// encoding keeps received byte counts equal to the archive's real size and hash, and each
        /// timeout is 20 seconds.
        /// </summary>
        private static HttpWebRequest Request(string url)
        {
            Uri uri;
            Require(Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https") && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Fragment), "URL HTTP(S) inválida.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.UserAgent = "PublicGameDownloader/1.0";
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            return request;
        }

        /// <summary>
        /// Reads a response of at most limit bytes. The declared Content-Length is checked first
        /// (it is -1 when absent, which passes), then the running total after every chunk. With
        /// limit 16384, a body that reaches 16385 bytes throws.
        /// </summary>
        private static byte[] FetchSmall(string url, int limit, CancellationToken token)
        {
            HttpWebRequest request = Request(url);
            // A cancel aborts the request, which unblocks GetResponse or Read; disposing the
            // registration when the block exits unhooks it.
            using (token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                Require(response.StatusCode == HttpStatusCode.OK && string.IsNullOrEmpty(response.ContentEncoding), "Resposta inválida do manifesto/assinatura.");
                Require(response.ContentLength <= limit, "Manifesto/assinatura excede o limite.");
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream data = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        Require(data.Length + read <= limit, "Resposta grande demais.");
                        data.Write(buffer, 0, read);
                    }
                    return data.ToArray();
                }
            }
        }

        /// <summary>
        /// Refuses a key containing "PLACEHOLDER" before any RSA work. The key comes from XML and
        /// is not persisted to a key container. The signature length must equal the modulus in
        /// bytes: a 2048-bit key needs exactly 256 bytes. VerifyData hashes json with SHA-256 and
        /// checks a PKCS#1 v1.5 signature.
        /// </summary>
        public static void VerifySignature(byte[] json, byte[] signature, string key)
        {
            Require(key.IndexOf("PLACEHOLDER", StringComparison.Ordinal) < 0, "Chave pública RSA pendente. Solicite ao responsável; instalação bloqueada.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key);
                Require(rsa.KeySize >= 2048 && signature.Length == rsa.KeySize / 8, "Chave/assinatura RSA inválida.");
                Require(rsa.VerifyData(json, CryptoConfig.MapNameToOID("SHA256"), signature), "Assinatura RSA-SHA256 inválida. Manifesto rejeitado.");
            }
        }

        public static Release FetchRelease(CancellationToken token)
        {
            Require(Config.PublicKeyXml.IndexOf("PLACEHOLDER", StringComparison.Ordinal) < 0, "Chave pública RSA pendente. Envie PublicKeyXml ao responsável pelo build.");
            string releaseUrl = Config.Bootstrap;
            byte[] json = FetchSmall(releaseUrl, 16384, token);
            byte[] signature = FetchSmall(new Uri(new Uri(releaseUrl), "release.sig").AbsoluteUri, 1024, token);
            VerifySignature(json, signature, Config.PublicKeyXml);
            Release release = Parse<Release>(json);
            ValidateRelease(release);
            return release;
        }

        /// <summary>
        /// Also called again by Install and by the offline check in Main. The version must start
        /// with a letter or digit, run to at most 64 characters from [A-Za-z0-9._-], and not end in
        /// a dot, so it can go into a folder name.
        /// </summary>
        public static void ValidateRelease(Release m)
        {
            Require(m != null && m.schema == 1, "Schema de manifesto não suportado.");
            Require(m.version != null && Regex.IsMatch(m.version, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z") && !m.version.EndsWith("."), "Versão inválida.");
            Require(m.archiveSize > 0 && m.archiveSize <= 21474836480L && m.archiveSha256 != null && Regex.IsMatch(m.archiveSha256, "\\A[0-9a-f]{64}\\z") && m.root == Config.Root && m.files > 0 && m.files <= 100000, "Pacote fora dos limites de segurança.");
            // The package must come from the host and port of Config.Bootstrap, which served the
            // manifest, and its /downloads/ folder, end in ".tar" and carry no query string.
            Uri uri, bootstrap = new Uri(Config.Bootstrap); Require(Uri.TryCreate(m.archiveUrl, UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.Host == bootstrap.Host && uri.Port == bootstrap.Port && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) && string.IsNullOrEmpty(uri.UserInfo) && Regex.IsMatch(uri.AbsolutePath, "\\A/downloads/[A-Za-z0-9][A-Za-z0-9._-]*\\.tar\\z"), "Origem/caminho do pacote não autorizado.");
            // Reuses Request's own URL checks on archiveUrl; the request it builds is aborted
            // without being sent.
            Request(m.archiveUrl).Abort();
        }

        /// <summary>
        /// Walks each ancestor from the root downward and checks each one, so any missing component
        /// makes File.GetAttributes throw. The return value ends in exactly one separator:
        /// "C:\Games" and "C:\Games\" both give "C:\Games\".
        /// </summary>
        public static string SafeDirectory(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // Only a drive-letter root such as "C:\" (three characters with ':' second) or, under
            // Mono, the local file system's root "/" passes, so UNC and device paths fail here.
            Require((root.Length == 3 && root[1] == ':') || root == "/", "Selecione um disco local; UNC não é aceito.");
            CheckDirectory(root);
            string[] parts = full.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // Names ending in a dot or space are refused because Windows strips those
                // characters, which would let two spellings map to the same folder; a colon is
                // refused as well.
                Require(part != "." && part != ".." && !part.EndsWith(".") && !part.EndsWith(" ") && part.IndexOf(':') < 0, "Diretório ambíguo.");
                root = Path.Combine(root, part);
                CheckDirectory(root);
            }
            return full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Passes only a plain directory that is not a link or reparse point; a path that does not
        /// exist throws from GetAttributes.
        /// </summary>
        private static void CheckDirectory(string path)
        {
            FileAttributes a = File.GetAttributes(path);
            Require((a & FileAttributes.ReparsePoint) == 0 && (a & FileAttributes.Directory) != 0, "Link/reparse point ou ancestral não é pasta comum: " + path);
        }

        /// <summary>
        /// The parent chain goes through SafeDirectory first, then the file itself must be neither
        /// a directory nor a reparse point; a missing file throws.
        /// </summary>
        public static void SafeFile(string path)
        {
            SafeDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            FileAttributes a = File.GetAttributes(path);
            Require((a & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "Arquivo é link/reparse point ou diretório.");
        }

        /// <summary>
        /// The drive is taken from the path's root, and only a ready, fixed drive with at least the
        /// requested free bytes passes.
        /// </summary>
        public static void Space(string directory, long bytes)
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(directory));
            Require(drive.IsReady && drive.DriveType == DriveType.Fixed && drive.AvailableFreeSpace >= bytes, "Use disco local fixo com espaço livre suficiente (pacote + instalação + reserva).");
        }

        /// <summary>
        /// Returns true when the server resumed at offset and false when it sent the whole file
        /// from byte 0. Example: offset 1000, total 5000, a 206 status with "bytes 1000-4999/5000"
        /// and Content-Length 4000 returns true. A 200 status needs a Content-Length of -1 or 5000.
        /// </summary>
        public static bool ValidateRange(int status, string contentRange, long length, long offset, long total)
        {
            if (status == 200) { Require(length < 0 || length == total, "Content-Length inesperado."); return false; }
            Require(status == 206, "Servidor deve responder 200 ou 206.");
            Match m = Regex.Match(contentRange ?? "", "\\Abytes ([0-9]+)-([0-9]+)/([0-9]+)\\z");
            long start, end, all;
            Require(m.Success && long.TryParse(m.Groups[1].Value, out start) && long.TryParse(m.Groups[2].Value, out end) && long.TryParse(m.Groups[3].Value, out all), "Content-Range inválido.");
            start = long.Parse(m.Groups[1].Value);
            end = long.Parse(m.Groups[2].Value);
            all = long.Parse(m.Groups[3].Value);
            Require(start == offset && end == total - 1 && all == total && offset < total && (length < 0 || length == total - offset), "Content-Range não corresponde ao parcial.");
            return true;
        }

        /// <summary>
        /// Resumes into partial. The file is opened with FileShare.None, and a file already at full
        /// length returns without any request. A Range header asks only for the missing tail, and
        /// the partial file is kept on any failure so a later run can continue.
        /// </summary>
        public static void Download(Release m, string partial, CancellationToken token, Action<string, long, long> progress)
        {
            SafeDirectory(Path.GetDirectoryName(partial));
            if (File.Exists(partial)) SafeFile(partial);
            using (FileStream output = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Require(output.Length <= m.archiveSize, "Parcial maior que o pacote. Mova-o manualmente e tente novamente.");
                long offset = output.Length;
                if (offset == m.archiveSize) return;
                HttpWebRequest request = Request(m.archiveUrl);
                if (offset > 0) request.AddRange(offset);
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Require(string.IsNullOrEmpty(response.ContentEncoding), "Transferência comprimida recusada.");
                    bool partialOk = ValidateRange((int)response.StatusCode, response.Headers["Content-Range"], response.ContentLength, offset, m.archiveSize);
                    // A 200 reply restarts the file, so the existing bytes are discarded and
                    // writing begins at 0.
                    if (!partialOk) { output.SetLength(0); offset = 0; }
                    output.Position = offset;
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[1048576];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            // Stops before writing past archiveSize, so the file on disk can never
                            // exceed the manifest length.
                            Require(output.Position + read <= m.archiveSize, "Servidor enviou bytes além do esperado.");
                            output.Write(buffer, 0, read);
                            progress("Baixando (parcial preservado)", output.Position, m.archiveSize);
                        }
                    }
                    // Flushing to disk comes before the length check, so a preserved partial
                    // matches what was actually written.
                    output.Flush(true);
                    Require(output.Length == m.archiveSize, "Download interrompido/truncado. Parcial preservado para retomar.");
                }
            }
        }

        /// <summary>
        /// Rewinds to 0 and hashes in 1 MiB chunks, reporting progress after each. The result is
        /// lowercase hex without dashes, the same format the manifest's archiveSha256 regex
        /// requires.
        /// </summary>
        public static string Hash(Stream input, long size, CancellationToken token, Action<string, long, long> progress)
        {
            input.Position = 0; long done = 0; byte[] buffer = new byte[1048576];
            using (SHA256 sha = SHA256.Create())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, buffer, 0); done += read;
                    progress("Verificando SHA-256", done, size);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; end of stream before length bytes
        /// throws.
        /// </summary>
        private static byte[] ReadBlock(Stream input, int length)
        {
            byte[] b = new byte[length]; int at = 0;
            while (at < length)
            {
                int read = input.Read(b, at, length - at);
                Require(read > 0, "TAR truncado.");
                at += read;
            }
            return b;
        }

        private static bool Zero(byte[] b) { foreach (byte x in b) if (x != 0) return false; return true; }
        /// <summary>
        /// Reads up to the first NUL or the full field width and accepts only printable ASCII 32 to
        /// 126. A field that starts with NUL returns "".
        /// </summary>
        private static string Field(byte[] b, int at, int length)
        {
            int end = at; while (end < at + length && b[end] != 0) { Require(b[end] >= 32 && b[end] <= 126, "Campo TAR não ASCII."); end++; }
            return Encoding.ASCII.GetString(b, at, end - at);
        }
        /// <summary>
        /// Surrounding spaces are trimmed and only octal digits are allowed; checked arithmetic
        /// turns an oversized value into an OverflowException. Example: "0000644" gives 6×64 + 4×8
        /// + 4 = 420.
        /// </summary>
        private static long Octal(byte[] b, int at, int length)
        {
            string s = Field(b, at, length).Trim();
            Require(Regex.IsMatch(s, "\\A[0-7]+\\z"), "Número TAR inválido.");
            long value = 0;
            foreach (char ch in s) value = checked(value * 8 + (ch - '0'));
            return value;
        }

        /// <summary>
        /// A directory's trailing slash is dropped first. The first component must equal root, so
        /// with root "Game", "Game/data/a.bin" passes and "Other/a.bin" throws. Each component must
        /// be non-empty, free of Windows-forbidden characters and trailing dots or spaces, and not
        /// a device name such as "con.txt" or "COM1".
        /// </summary>
        public static string SafeName(string name, bool dir, string root)
        {
            if (dir && name.EndsWith("/")) name = name.Substring(0, name.Length - 1);
            Require(name.Length <= 220 && name.IndexOf('\\') < 0, "Nome TAR inválido.");
            string[] parts = name.Split('/');
            Require(parts[0] == root, "Entrada fora da raiz autorizada.");
            foreach (string part in parts)
                Require(part.Length > 0 && part != "." && part != ".." && !Regex.IsMatch(part, @"[<>:""|?*\x00-\x1f]") && !part.EndsWith(".") && !part.EndsWith(" ") && !Regex.IsMatch(part, "\\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(?:\\.|$)", RegexOptions.IgnoreCase), "Caminho TAR incompatível com Windows.");
            return name;
        }

        /// <summary>
        /// Checks the whole archive before anything is written. seen maps each accepted name,
        /// case-insensitively, to whether it is a directory, so case-only duplicates and
        /// file/folder clashes are caught.
        /// </summary>
        public static List<Entry> Scan(Stream input, Release m, CancellationToken token)
        {
            input.Position = 0;
            List<Entry> entries = new List<Entry>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            int files = 0; long total = 0; bool sawEnd = false;
            // If fewer than 512 bytes remain, the loop ends without sawEnd, and the final
            // inventory check then fails.
            while (input.Position + 512 <= input.Length)
            {
                token.ThrowIfCancellationRequested();
                byte[] h = ReadBlock(input, 512);
                // The end marker is two zero blocks, and any bytes after it must also be zero,
                // read in chunks of at most 1 MiB.
                if (Zero(h))
                {
                    Require(Zero(ReadBlock(input, 512)), "Final TAR incompleto.");
                    while (input.Position < input.Length)
                    {
                        token.ThrowIfCancellationRequested();
                        byte[] extra = ReadBlock(input, (int)Math.Min(1048576, input.Length - input.Position));
                        Require(Zero(extra), "Dados após final TAR.");
                    }
                    sawEnd = true; break;
                }
                // The stored checksum counts its own 8 bytes (148 to 155) as spaces, 8×32 = 256,
                // plus every other header byte.
                long checksum = 0; for (int i = 0; i < 512; i++) checksum += (i >= 148 && i < 156) ? 32 : h[i];
                Require(checksum == Octal(h, 148, 8), "Checksum do cabeçalho TAR inválido.");
                // Accepts the POSIX "ustar\0" magic and the GNU "ustar " variant at offset 257;
                // only POSIX has a prefix field at 345.
                string magic = Encoding.ASCII.GetString(h, 257, 6);
                Require(magic == "ustar\0" || magic == "ustar ", "Apenas TAR ustar permitido.");
                // Type '5' is a directory, while NUL or '0' is a regular file; every other type,
                // such as a link or device, is refused.
                bool directory = h[156] == '5';
                Require(directory || h[156] == 0 || h[156] == '0', "Link/extensão/dispositivo TAR recusado.");
                Require(Field(h, 157, 100) == "", "Link TAR recusado.");
                string name = Field(h, 0, 100);
                string prefix = magic == "ustar\0" ? Field(h, 345, 155) : "";
                if (prefix.Length > 0) name = prefix + "/" + name;
                name = SafeName(name, directory, m.root);
                Require(!seen.ContainsKey(name), "Nome TAR duplicado (inclusive maiúsculas).");
                string[] parts = name.Split('/'); string current = parts[0];
                // Every ancestor already recorded must be a directory; an ancestor not yet seen is
                // allowed and is created later by MakeParents.
                for (int i = 1; i < parts.Length; i++) { bool isDirectory; Require(!seen.TryGetValue(current, out isDirectory) || isDirectory, "Arquivo usado como pasta."); current += "/" + parts[i]; }
                // Rejects a file whose name is the folder of an earlier entry, e.g. "Game/a" after
                // "Game/a/b".
                if (!directory) foreach (string existing in seen.Keys) if (existing.StartsWith(name + "/", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pasta usada como arquivo.");
                long size = Octal(h, 124, 12);
                Require(size <= m.archiveSize && (!directory || size == 0), "Tamanho TAR inválido.");
                // Data is padded to 512-byte blocks, so a size of 700 takes (700+511)/512 = 2
                // blocks, 1024 bytes.
                long dataEnd = checked(input.Position + ((size + 511) / 512) * 512); Require(dataEnd <= input.Length, "Entrada TAR truncada.");
                // The Offset recorded here is the data start, right after the header just read.
                seen.Add(name, directory); entries.Add(new Entry { Name = name, Directory = directory, Size = size, Offset = input.Position });
                if (!directory) { files++; total = checked(total + size); }
                Require(entries.Count <= 100000 && total <= m.archiveSize, "Limite de extração excedido.");
                input.Position = dataEnd;
            }
            // The number of regular files must equal the manifest's files count exactly;
            // directories are not counted.
            Require(sawEnd && files == m.files && files > 0, "Inventário TAR diferente do manifesto.");
            return entries;
        }

        /// <summary>
        /// Creates missing folders top-down by recursing to the parent first, refuses any that do
        /// not start with destination, then checks each through SafeDirectory.
        /// </summary>
        private static void MakeParents(string directory, string destination)
        {
            if (!Directory.Exists(directory))
            {
                string parent = Path.GetDirectoryName(directory);
                Require(parent != null && directory.StartsWith(destination, StringComparison.OrdinalIgnoreCase), "Pasta fora do destino.");
                MakeParents(parent, destination); Directory.CreateDirectory(directory);
            }
            SafeDirectory(directory);
        }

        /// <summary>
        /// Entries are written in Scan's order, and each file's bytes are hashed while they are
        /// written. FileMode.CreateNew throws if the target already exists.
        /// </summary>
        public static void Extract(Stream archive, List<Entry> entries, string destination, Release m, bool readBack, CancellationToken token, Action<string, long, long> progress)
        {
            SafeDirectory(destination);
            byte[] buffer = new byte[1048576]; long i = 0;
            foreach (Entry entry in entries)
            {
                token.ThrowIfCancellationRequested();
                string output = Path.GetFullPath(Path.Combine(destination, entry.Name.Replace('/', Path.DirectorySeparatorChar)));
                // The resolved path must sit strictly inside destination and stay under 248
                // characters.
                Require(output.StartsWith(destination.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && output.Length < 248, "Destino fora da raiz ou longo demais.");
                if (entry.Directory) MakeParents(output, destination);
                else
                {
                    MakeParents(Path.GetDirectoryName(output), destination);
                    archive.Position = entry.Offset;
                    byte[] expected;
                    using (SHA256 sha = SHA256.Create())
                    {
                        using (FileStream file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            long left = entry.Size;
                            while (left > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                int count = archive.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                                Require(count > 0, "TAR truncado.");
                                file.Write(buffer, 0, count); sha.TransformBlock(buffer, 0, count, buffer, 0); left -= count;
                            }
                            file.Flush(true);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0); expected = sha.Hash;
                    }
                    // Rereads the written file and compares its hash with the one taken during the
                    // write, catching data that differs on disk.
                    if (readBack)
                    {
                        SafeFile(output);
                        using (FileStream file = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            string actual = Hash(file, entry.Size, token, (a, b, c) => { });
                            Require(actual == BitConverter.ToString(expected).Replace("-", "").ToLowerInvariant(), "Arquivo gravado divergiu: " + entry.Name);
                        }
                    }
                    // Progress counts regular files only, so it ends at m.files.
                    progress("Extraindo: " + entry.Name, ++i, m.files);
                }
            }
        }

        /// <summary>
        /// Revalidates the Release, so a caller-supplied object gets the same checks. The base path
        /// must be under 90 characters to leave room for the 248-character limit in Extract.
        /// </summary>
        public static string Install(Release m, string baseDirectory, bool readBack, CancellationToken token, Action<string, long, long> progress)
        {
            ValidateRelease(m);
            string basePath = SafeDirectory(baseDirectory);
            Require(basePath.Length < 90, "Escolha um caminho curto (menos de 90 caracteres).");
            // Needs twice the archive size plus 256 MiB before the download starts.
            Space(basePath, checked(m.archiveSize * 2L + 268435456L));
            // The partial name carries the archive hash, so only a download of the same archive is
            // ever resumed.
            string partial = Path.Combine(basePath, ".cybetix-" + m.archiveSha256 + ".tar.part");
            Download(m, partial, token, progress);
            SafeFile(partial);
            using (FileStream archive = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Require(archive.Length == m.archiveSize && Hash(archive, m.archiveSize, token, progress) == m.archiveSha256, "SHA-256 incorreto. Parcial preservado; mova-o manualmente para baixar novamente.");
                List<Entry> entries = Scan(archive, m, token);
                // Checked again after the download, when the archive already occupies disk: room
                // for the extracted data plus 128 MiB.
                Space(basePath, m.archiveSize + 128L * 1024 * 1024);
                // An 8-hex-character random suffix gives each install a new folder, which must not
                // already exist.
                string final = Path.Combine(basePath, "CYBETIX-" + m.version + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Require(!Directory.Exists(final) && !File.Exists(final), "Destino já existe; recusado.");
                Directory.CreateDirectory(final); SafeDirectory(final);
                string marker = Path.Combine(final, ".instalacao-incompleta");
                // The marker exists for the whole extraction and is deleted only after the
                // executable check and the record file succeed, so any folder that still has it is
                // known to be incomplete.
                using (FileStream markerFile = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] b = Encoding.UTF8.GetBytes("Instalação incompleta. Não abra o jogo."); markerFile.Write(b, 0, b.Length); markerFile.Flush(true); }
                try
                {
                    Extract(archive, entries, final, m, readBack, token, progress);
                    // Requires root/mhf.exe to exist as a plain file after extraction.
                    string exe = Path.Combine(final, m.root, "mhf.exe"); SafeFile(exe);
                    token.ThrowIfCancellationRequested();
                    byte[] record = Json(new LocalRecord { version = m.version, destination = final, sha256 = m.archiveSha256 });
                    using (FileStream recordFile = new FileStream(Path.Combine(final, "instalacao-verificada.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { recordFile.Write(record, 0, record.Length); recordFile.Flush(true); }
                    SafeFile(marker); File.Delete(marker);
                    return final;
                }
                catch (Exception ex) { throw new IOException("Instalação não concluída. Pasta preservada com marcador: " + final + "\r\n" + ex.Message, ex); }
            }
        }
    }

    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Returns the self-test result as the exit code.
            if (Array.IndexOf(args, "--self-test") >= 0) return SelfTests.Run();
            if (args.Length == 3 && args[0] == "--verify-manifest")
            {
                try
                {
                    // Offline check with the same size limits as the network path. It writes PASS
                    // or FAIL next to the executable and returns 0 or 1.
                    Engine.SafeFile(args[1]); Engine.SafeFile(args[2]); Engine.Require(new FileInfo(args[1]).Length <= 16384 && new FileInfo(args[2]).Length <= 1024, "Manifesto/assinatura excede limite.");
                    byte[] json = File.ReadAllBytes(args[1]);
                    Engine.VerifySignature(json, File.ReadAllBytes(args[2]), Config.PublicKeyXml);
                    Release m = Engine.Parse<Release>(json); Engine.ValidateRelease(m);
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest-verification.txt"), "PASS: RSA-SHA256 e schema válidos: " + m.version);
                    return 0;
                }
                catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manifest-verification.txt"), "FAIL: " + ex.Message); return 1; }
            }
            // With any other arguments, the window starts and the exit code is 0.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm());
            return 0;
        }
    }
}
