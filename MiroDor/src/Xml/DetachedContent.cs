/*
 * Holds the named byte arrays that a detached XML signature refers to and looks one up by a
 * reference URI. Files keep insertion order, and Resolve compares a URI with each file's name and
 * with its per-segment escaped form.
 */
using System;
using System.Collections.Generic;

namespace MiroDor.Xml
{
   /// <summary>
   /// Data referenced by a detached XML signature.
   /// </summary>
   internal sealed class DetachedContent
   {
      internal DetachedContent()
      {
         Files = new List<DetachedFile>();
      }

      internal DetachedContent(string fileName, byte[] data)
         : this()
      {
         Add(fileName, data);
      }

      internal List<DetachedFile> Files { get; }

      internal void Add(string name, byte[] data)
      {
         Files.Add(new DetachedFile(name, data));
      }

      /// <summary>
      /// The raw uri is tried against ReferenceUri and Name, and its unescaped form against Name;
      /// the first match in list order wins, so duplicate names resolve to the earlier file. With
      /// no match, a single held file is returned whatever the uri, and zero or several files give
      /// null.
      /// </summary>
      internal byte[] Resolve(string uri)
      {
         string decoded;
         try
         {
            decoded = Uri.UnescapeDataString(uri);
         }
         catch (UriFormatException)
         {
            // If unescaping throws UriFormatException, the raw string is compared unchanged.
            decoded = uri;
         }

         foreach (DetachedFile file in Files)
         {
            if (file.ReferenceUri == uri || file.Name == uri || file.Name == decoded)
               return file.Data;
         }

         return Files.Count == 1 ? Files[0].Data : null;
      }
   }

   /// <summary>
   /// A detached file while Signing.
   /// </summary>
   internal sealed class
      DetachedFile
   {
      internal DetachedFile(
         string name,
         byte[] data)
      {
         Name = name;
         Data = data;
      }

      internal string Name { get; }

      internal byte[] Data { get; }

      internal string ReferenceUri
      {
         get
         {
            // Each path segment is escaped on its own so the slashes survive: "dir/a b.txt"
            // becomes "dir/a%20b.txt".
            string[] parts = Name.Split('/');
            for (int i = 0; i < parts.Length; i++)
            {
               parts[i] = Uri.EscapeDataString(parts[i]);
            }

            return string.Join("/", parts);
         }
      }
   }
}
