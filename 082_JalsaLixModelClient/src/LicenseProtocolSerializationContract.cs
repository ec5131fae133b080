namespace JalsaLix.Model.Client
{
    using nCrunch.Common.Serialization;

    /// <summary>
    /// Defines the license protocol serialization contract.
    /// </summary>
    public static class LicenseProtocolSerializationContract
    {
        /// <summary>
        /// The serialization contract.
        /// </summary>
        public static SerializationContract Contract =
            new SerializationContract(
                typeof(LicenseTryAllocateRequestMessage),
                typeof(LicenseTryAllocateResponseMessage),
                typeof(LicensePollRequestMessage),
                typeof(LicensePollResponseMessage));
    }
}
