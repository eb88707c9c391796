// Stand-in for the high-level classes of Pkcs11Interop 3.x/4.x (Pkcs11, Slot, Session,
// ObjectAttribute, ObjectHandle) that P7S Signer's Helper.TestPkcs11Connection calls; only those
// members, each handing on to Pkcs11Interop 5.3.0, the version that is served.
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    public class Pkcs11 : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private readonly IPkcs11Library library;

        public Pkcs11(string libraryPath, AppType appType)
        {
            library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath, appType);
        }

        public List<Slot> GetSlotList(SlotsType slotsType)
        {
            return library.GetSlotList(slotsType).Select(slot => new Slot(slot)).ToList();
        }

        public void Dispose()
        {
            library.Dispose();
        }
    }

    public class Slot
    {
        private readonly ISlot slot;

        internal Slot(ISlot slot)
        {
            this.slot = slot;
        }

        public Session OpenSession(SessionType sessionType)
        {
            return new Session(slot.OpenSession(sessionType));
        }
    }

    public class Session : IDisposable
    {
        private readonly ISession session;

        internal Session(ISession session)
        {
            this.session = session;
        }

        public void Login(CKU userType, string pin)
        {
            session.Login(userType, pin);
        }

        public List<ObjectHandle> FindAllObjects(List<ObjectAttribute> attributes)
        {
            return session.FindAllObjects(attributes.Select(attribute => attribute.Attribute).ToList()).Select(handle => new ObjectHandle(handle)).ToList();
        }

        public void Dispose()
        {
            session.Dispose();
        }
    }

    public class ObjectAttribute
    {
        internal readonly IObjectAttribute Attribute;

        public ObjectAttribute(CKA type, CKO value)
        {
            Attribute = Pkcs11.Factories.ObjectAttributeFactory.Create(type, value);
        }

        public ObjectAttribute(CKA type, CKK value)
        {
            Attribute = Pkcs11.Factories.ObjectAttributeFactory.Create(type, value);
        }

        public ObjectAttribute(CKA type, byte[] value)
        {
            Attribute = Pkcs11.Factories.ObjectAttributeFactory.Create(type, value);
        }
    }

    public class ObjectHandle
    {
        /// <summary>
        /// The handle is discarded, so a returned ObjectHandle carries no object ID, unlike
        /// Pkcs11Interop's, which exposes it. Only the number of found objects is usable.
        /// </summary>
        internal ObjectHandle(IObjectHandle handle)
        {
        }
    }
}
