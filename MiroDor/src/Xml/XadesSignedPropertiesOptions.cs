/*
 * Carries the optional signed properties (commitment type, policy and production place) from
 * XadesSignature into XadesSignedXml.Sign, and maps a commitment type to its identifier URI.
 */
namespace MiroDor.Xml
{
    /// <summary>
    /// Options for the signed properties of a XAdES signature (commitment type indication,
    /// signature production place, signature policy).
    /// </summary>
    internal sealed class XadesSignedPropertiesOptions
    {
        private const string CommitmentTypeNamespace = "http://uri.etsi.org/01903/v1.2.2#";

        internal XadesSignedPropertiesOptions()
        {
            // With None as the default, GetCommitmentTypeUri returns null and no commitment
            // indication is written.
            CommitmentType = XadesCommitmentType.None;
        }

        internal XadesCommitmentType CommitmentType { get; set; }

        internal XadesSignaturePolicy Policy { get; set; }

        internal XadesProductionPlace ProductionPlace { get; set; }

        internal static string GetCommitmentTypeUri(XadesCommitmentType commitmentType)
        {
            switch (commitmentType)
            {
                case XadesCommitmentType.ProofOfApproval:
                case XadesCommitmentType.ProofOfCreation:
                case XadesCommitmentType.ProofOfDelivery:
                case XadesCommitmentType.ProofOfReceipt:
                case XadesCommitmentType.ProofOfSender:
                case XadesCommitmentType.ProofOfOrigin:
                    return CommitmentTypeNamespace + commitmentType.ToString();
                default:
                    return null;
            }
        }
    }
}
