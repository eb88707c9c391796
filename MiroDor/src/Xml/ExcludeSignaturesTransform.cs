/*
 * An XPath transform that, when given a whole XmlDocument, yields the copy from
 * XmlSignatureHelper.CreateCopyWithoutSignatures instead of running the XPath filter. Other inputs
 * go to the base XmlDsigXPathTransform unchanged. LoadInput must run before either GetOutput
 * overload, since it sets the fields both read.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace MiroDor.Xml
{
   internal sealed class ExcludeSignaturesTransform : XmlDsigXPathTransform
   {
      /// <summary>
      /// XmlDocument is listed so callers may ask for the copy as a document as well as a node
      /// list.
      /// </summary>
      private static readonly Type[] s_outputTypes = new[] { typeof(XmlDocument), typeof(XmlNodeList) };

      private object _input;
      private XmlDocument _withoutSignatures;

      public override Type[] OutputTypes => s_outputTypes;

      public override void LoadInput(object obj)
      {
         _input = obj;
         // Cleared first so a copy from an earlier load is never returned for a later non-document
         // input.
         _withoutSignatures = null;

         if (obj is XmlDocument document)
         {
            _withoutSignatures = XmlSignatureHelper.CreateCopyWithoutSignatures(document);
            return;
         }

         base.LoadInput(obj);
      }

      public override object GetOutput()
      {
         return _withoutSignatures ?? base.GetOutput();
      }

      public override object GetOutput(Type type)
      {
         if (_withoutSignatures == null)
            return base.GetOutput(type);

         if (type == typeof(XmlDocument))
            return _withoutSignatures;

         // For any type other than XmlDocument, the base is loaded with the original input rather
         // than the copy, so that output comes from the document with its signatures.
         base.LoadInput(_input);
         return base.GetOutput(type);
      }
   }
}
