/*
 * Holds the optional address parts of a signature production place; when a signature is built,
 * each part that has a value becomes one child element.
 */
namespace MiroDor.Xml
{
    public class XadesProductionPlace
    {
        public string City { get; set; }

        public string StreetAddress { get; set; }

        public string StateOrProvince { get; set; }

        public string PostalCode { get; set; }

        public string CountryName { get; set; }

        /// <summary>
        /// True when all five parts are null or empty; the signer then leaves out the
        /// production-place element altogether.
        /// </summary>
        internal bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(City)
                    && string.IsNullOrEmpty(StreetAddress)
                    && string.IsNullOrEmpty(StateOrProvince)
                    && string.IsNullOrEmpty(PostalCode)
                    && string.IsNullOrEmpty(CountryName);
            }
        }
    }
}
