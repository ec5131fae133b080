/*
 * Carries a request to allocate a license and converts it to and from a binary stream. ToBinary
 * and FromBinary handle the six values in one fixed order, so the two methods must change
 * together.
 */
using System;
using System.IO;

namespace JalsaLix.Model.Client {
	public class LicenseTryAllocateRequestMessage {

		/// <summary>
		/// The start date is rebuilt from its tick count alone, so its DateTimeKind is not carried
		/// and comes back as Unspecified.
		/// </summary>
		public static LicenseTryAllocateRequestMessage FromBinary(BinaryReader reader) {
			return new LicenseTryAllocateRequestMessage(
				reader.ReadString(),
				new DateTime(reader.ReadInt64()),
				reader.ReadString(),
				reader.ReadBoolean(),
				nCrunch.Common.BinaryReaderExtensions.TryReadString(reader),
				nCrunch.Common.BinaryReaderExtensions.TryReadString(reader));
		}

		public void ToBinary(BinaryWriter writer) {
			// Only the server user name falls back to an empty string. The other strings must be
			// non-null, because BinaryWriter.Write(string) rejects null.
			writer.Write(ServerUserName ?? string.Empty);
			writer.Write(ApplicableLicensesStartDate.Ticks);
			writer.Write(ProductAuthenticationData);
			// This value is written fourth to match the read order, not the order in which the
			// properties are declared.
			writer.Write(LeaseRequired);
			writer.Write(MachineName);
			writer.Write(LoginName);
		}

		public LicenseTryAllocateRequestMessage(String serverUserName, DateTime applicableLicensesStartDate, string productAuthenticationData, bool leaseRequired, string machineName, string loginName) {
			ServerUserName = serverUserName;
			ApplicableLicensesStartDate = applicableLicensesStartDate;
			ProductAuthenticationData = productAuthenticationData;
			LeaseRequired = leaseRequired;
			MachineName = machineName;
			LoginName = loginName;
		}

		public String ServerUserName { get; private set; }

		public DateTime ApplicableLicensesStartDate { get; private set; }

		public string ProductAuthenticationData { get; private set; }

		public string MachineName { get; private set; }

		public string LoginName { get; private set; }

		public bool LeaseRequired { get; private set; }
	}
}
