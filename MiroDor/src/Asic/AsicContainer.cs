/*
 * Holds an ASiC-E package in memory as an ordered list of named entries, each tagged as a data
 * file, a signature file or another META-INF file. Create builds a package from caller-supplied
 * data files and appends a generated manifest. Load reads a ZIP, checks its mimetype entry and
 * sorts every other entry into a kind. Signature files are then read, replaced or added by name.
 * Save emits the mimetype entry ahead of all stored entries, in list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using MiroDor.Xml;

namespace MiroDor.Asic
{
	/// <summary>
	/// An ASiC-E container (a ZIP archive) in memory.
	/// </summary>
	internal sealed class AsicContainer
	{
		internal const string AsicEMimeType = "application/vnd.etsi.asic-e+zip";
		internal const string AsicNamespaceUrl = "http://uri.etsi.org/02918/v1.2.1#";
		internal const string ManifestNamespaceUrl = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";

		private const string MimeTypeEntryName = "mimetype";
		private const string MetaInfFolder = "META-INF/";

		private readonly List<Entry> _entries = new List<Entry>();

		private AsicContainer()
		{
		}

		/// <summary>
		/// Returns a new list each call, in insertion order, so callers may modify it freely.
		/// </summary>
		internal List<string> DataFileNames => GetEntryNames(EntryKind.DataFile);

		internal List<string> SignatureFileNames
		{
			get
			{
				List<string> names = GetEntryNames(EntryKind.SignatureFile);
				// Ordinal sort makes iteration order stable: "META-INF/signatures.xml" precedes
				// "META-INF/signatures001.xml" because '.' (0x2E) sorts before '0' (0x30).
				names.Sort(StringComparer.Ordinal);
				return names;
			}
		}

		internal bool HasUnsupportedSignatureFiles
		{
			get
			{
				foreach (Entry entry in _entries)
				{
					// IsSignatureFileName accepts only .xml names, so a .p7s file under META-INF
					// ends up as OtherMetaInf and is caught here; a .p7s outside META-INF counts
					// as a data file instead.
					if ((entry.Kind == EntryKind.OtherMetaInf) && entry.Name.EndsWith(".p7s", StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Creates a new ASiC-E container holding the specified data files.
		/// </summary>
		internal static AsicContainer Create(IEnumerable<KeyValuePair<string, byte[]>> dataFiles)
		{
			AsicContainer container = new AsicContainer();
			foreach (KeyValuePair<string, byte[]> file in dataFiles)
			{
				ValidateDataFileName(file.Key);
				if (file.Value == null)
				{
					throw new ArgumentNullException("dataFiles", "The content of the file '" + file.Key + "' is null.");
				}
				// Duplicates are found case-insensitively, so "a.txt" followed by "A.TXT" is
				// rejected.
				if (container.FindDataFile(file.Key) != null)
				{
					throw new ArgumentException("The file name '" + file.Key + "' is used more than once in the container.");
				}
				container._entries.Add(new Entry(file.Key, file.Value, EntryKind.DataFile));
			}
			// An empty enumeration reaches this point with no entries and is rejected.
			if (container.DataFileNames.Count == 0)
			{
				throw new ArgumentException("The container must contain at least one file.");
			}
			// The manifest is added last so that CreateManifest sees every data file; its
			// OtherMetaInf kind keeps it out of DataFileNames.
			container._entries.Add(new Entry("META-INF/manifest.xml", container.CreateManifest(), EntryKind.OtherMetaInf));
			return container;
		}

		internal static AsicContainer Load(byte[] zipData)
		{
			if (zipData == null)
			{
				throw new ArgumentNullException("zipData");
			}

			AsicContainer container = new AsicContainer();
			try
			{
				using (ZipArchive archive = new ZipArchive(new MemoryStream(zipData, false), ZipArchiveMode.Read))
				{
					foreach (ZipArchiveEntry zipEntry in archive.Entries)
					{
						container.AddLoadedEntry(zipEntry);
					}
				}
			}
			catch (InvalidDataException ex)
			{
				throw new CryptographicException("The container is not a valid ZIP (ASiC-E) file.", ex);
			}
			return container;
		}

		private sealed class Entry
		{
			internal Entry(string name, byte[] data, EntryKind kind)
			{
				Name = name;
				Data = data;
				Kind = kind;
			}

			internal string Name { get; }

			/// <summary>
			/// Settable so SetSignatureFile can replace content in place, keeping the entry's
			/// position in the list.
			/// </summary>
			internal byte[] Data { get; set; }

			internal EntryKind Kind { get; }
		}

		private enum EntryKind
		{
			DataFile,
			SignatureFile,
			OtherMetaInf
		}

		internal static void ValidateDataFileName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("The file name inside the container cannot be empty.");
			}
			// Rejects any backslash, a leading slash or any colon anywhere in the name.
			if ((name.IndexOf('\\') >= 0) || name.StartsWith("/", StringComparison.Ordinal) || (name.IndexOf(':') >= 0))
			{
				throw new ArgumentException("Invalid file name inside the container (absolute path or backslash): " + name);
			}
			// Splitting on '/' also catches "a//b" and a trailing "dir/", both of which yield an
			// empty segment.
			foreach (string segment in name.Split('/'))
			{
				if ((segment.Length == 0) || (segment == ".") || (segment == ".."))
				{
					throw new ArgumentException("Invalid file name inside the container (empty, '.' or '..' path segment): " + name);
				}
			}
			// The reserved-prefix check ignores case, so "meta-inf/x" is rejected as well.
			if (name.StartsWith(MetaInfFolder, StringComparison.OrdinalIgnoreCase) || string.Equals(name, MimeTypeEntryName, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("The file name is reserved by the ASiC-E container: " + name);
			}
		}

		/// <summary>
		/// Saves the container as a ZIP (ASiC-E) file.
		/// </summary>
		internal byte[] Save()
		{
			// The mimetype entry is never stored in _entries (Load consumes it), so it is written
			// exactly once here, always first and with a false flag, while every stored entry gets
			// true.
			List<ZipWriter.ZipEntryData> zipEntries = new List<ZipWriter.ZipEntryData>
			{
				new ZipWriter.ZipEntryData(MimeTypeEntryName, Encoding.ASCII.GetBytes(AsicEMimeType), false)
			};
			foreach (Entry entry in _entries)
			{
				zipEntries.Add(new ZipWriter.ZipEntryData(entry.Name, entry.Data, true));
			}
			return ZipWriter.Write(zipEntries);
		}

		internal byte[] GetDataFile(string name)
		{
			Entry entry = FindDataFile(name);
			// Lookup ignores case, so "A.TXT" retrieves "a.txt".
			return entry == null ? null : entry.Data;
		}

		internal DetachedContent ToDetachedContent()
		{
			DetachedContent content = new DetachedContent();
			foreach (Entry entry in _entries)
			{
				if (entry.Kind == EntryKind.DataFile)
				{
					content.Add(entry.Name, entry.Data);
				}
			}
			return content;
		}

		internal byte[] GetSignatureFile(string name)
		{
			foreach (Entry entry in _entries)
			{
				// Unlike data file lookup, signature names must match exactly, including case.
				if ((entry.Kind == EntryKind.SignatureFile) && (entry.Name == name))
				{
					return entry.Data;
				}
			}
			return null;
		}

		internal void SetSignatureFile(string name, byte[] data)
		{
			foreach (Entry entry in _entries)
			{
				if ((entry.Kind == EntryKind.SignatureFile) && (entry.Name == name))
				{
					entry.Data = data;
					return;
				}
			}
			// An unknown name is appended at the end of the list.
			_entries.Add(new Entry(name, data, EntryKind.SignatureFile));
		}

		internal string NextSignatureFileName()
		{
			string name = "META-INF/signatures.xml";
			int index = 1;
			// ContainsEntry checks every kind case-insensitively; if signatures.xml exists, the
			// next tries are signatures001.xml, signatures002.xml and so on.
			while (ContainsEntry(name))
			{
				name = MetaInfFolder + "signatures" + index.ToString("000") + ".xml";
				index++;
			}
			return name;
		}

		/// <summary>
		/// Finds the container file a signature Reference URI points to (the detached-content mapping).
		/// </summary>
		internal string FindDataFileByUri(string uri)
		{
			string unescaped;
			try
			{
				// For example, "my%20file.txt" becomes "my file.txt"; on a malformed escape the
				// raw URI is compared instead.
				unescaped = Uri.UnescapeDataString(uri);
			}
			catch (UriFormatException)
			{
				unescaped = uri;
			}
			foreach (Entry entry in _entries)
			{
				if (entry.Kind != EntryKind.DataFile)
				{
					continue;
				}
				// A match on either the unescaped name (exact case) or the raw URI against the
				// data file's ReferenceUri is accepted.
				if ((entry.Name == unescaped) || (new DetachedFile(entry.Name, entry.Data).ReferenceUri == uri))
				{
					return entry.Name;
				}
			}
			return null;
		}

		private static bool IsSignatureFileName(string name)
		{
			// Precondition: name begins with "META-INF/" in some casing. For example,
			// "META-INF/signatures001.xml" qualifies, while "META-INF/sub/signatures.xml" does not
			// because of the '/'.
			string fileName = name.Substring(MetaInfFolder.Length);
			return (fileName.IndexOf('/') < 0) && fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
				(fileName.IndexOf("signatures", StringComparison.OrdinalIgnoreCase) >= 0);
		}

		private static void AddManifestEntry(XmlElement root, string path, string mediaType)
		{
			XmlElement entry = root.OwnerDocument.CreateElement("manifest", "file-entry", ManifestNamespaceUrl);
			entry.SetAttribute("full-path", ManifestNamespaceUrl, path);
			entry.SetAttribute("media-type", ManifestNamespaceUrl, mediaType);
			root.AppendChild(entry);
		}

		private static byte[] ReadEntry(ZipArchiveEntry entry)
		{
			using (Stream stream = entry.Open())
			using (MemoryStream ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}

		private void AddLoadedEntry(ZipArchiveEntry zipEntry)
		{
			string name = zipEntry.FullName;
			if (name.EndsWith("/", StringComparison.Ordinal))
			{
				// Directory entries carry no data and are dropped, so Save never writes them back.
				return; // directory entry
			}
			byte[] data = ReadEntry(zipEntry);
			if (name == MimeTypeEntryName)
			{
				// Trimming accepts a trailing newline or spaces, but the value itself must match
				// exactly, case included.
				string mimeType = Encoding.ASCII.GetString(data).Trim();
				if (mimeType != AsicEMimeType)
				{
					throw new CryptographicException("The container is not an ASiC-E container (mimetype: " + mimeType + ").");
				}
				return;
			}
			if (name.StartsWith(MetaInfFolder, StringComparison.OrdinalIgnoreCase))
			{
				// META-INF entries bypass ValidateDataFileName and the duplicate check.
				_entries.Add(new Entry(name, data, IsSignatureFileName(name) ? EntryKind.SignatureFile : EntryKind.OtherMetaInf));
				return;
			}
			// An invalid name raises ArgumentException, not the CryptographicException used for
			// other load errors.
			ValidateDataFileName(name);
			if (FindDataFile(name) != null)
			{
				throw new CryptographicException("The container has the file '" + name + "' more than once.");
			}
			_entries.Add(new Entry(name, data, EntryKind.DataFile));
		}

		private List<string> GetEntryNames(EntryKind kind)
		{
			List<string> names = new List<string>();
			foreach (Entry entry in _entries)
			{
				if (entry.Kind == kind)
				{
					names.Add(entry.Name);
				}
			}
			return names;
		}

		private Entry FindDataFile(string name)
		{
			foreach (Entry entry in _entries)
			{
				if ((entry.Kind == EntryKind.DataFile) && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
				{
					return entry;
				}
			}
			return null;
		}

		private bool ContainsEntry(string name)
		{
			foreach (Entry entry in _entries)
			{
				if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		private byte[] CreateManifest()
		{
			XmlDocument document = new XmlDocument();
			document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", null));
			XmlElement manifest = document.CreateElement("manifest", "manifest", ManifestNamespaceUrl);
			manifest.SetAttribute("version", ManifestNamespaceUrl, "1.2");
			document.AppendChild(manifest);
			// The root "/" entry uses the container's own media type; data files follow in
			// insertion order.
			AddManifestEntry(manifest, "/", AsicEMimeType);
			foreach (string fileName in DataFileNames)
			{
				AddManifestEntry(manifest, fileName, XmlSignatureHelper.GetMimeType(fileName));
			}
			return XmlSignatureHelper.SaveDocument(document);
		}
	}
}
