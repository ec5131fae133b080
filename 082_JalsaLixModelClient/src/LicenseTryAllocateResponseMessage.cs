/*
 * Carries the outcome of a license allocation: either a success with an issue date, a token expiry
 * and a license name, or a failure message. A leading boolean in the binary form says which of the
 * two follows, and FromBinary picks the matching constructor from it.
 */
using System;
using System.IO;
using nCrunch.Common;

namespace JalsaLix.Model.Client {
	public class LicenseTryAllocateResponseMessage {

		public static LicenseTryAllocateResponseMessage FromBinary(BinaryReader reader) {
			if (reader.ReadBoolean()) {
				return new LicenseTryAllocateResponseMessage(
					reader.ReadNullableDateTime(), 
					reader.ReadNullableDateTime(),
					reader.ReadString());
			}

			return new LicenseTryAllocateResponseMessage(reader.ReadString());
		}

		public void ToBinary(BinaryWriter writer) {
			// A null failure message selects the success branch, and the three-value constructor
			// always leaves it null. LicenseName must then be non-null for
			// BinaryWriter.Write(string).
			if (FailureMessage == null) {
				writer.Write(true);
				writer.Write(LicenseIssueDate);
				writer.Write(TokenExpiryDate);
				writer.Write(LicenseName);
			} else {
				writer.Write(false);
				writer.Write(FailureMessage);
			}
		}

		public LicenseTryAllocateResponseMessage(DateTime? licenseIssueDate, DateTime? tokenExpiryDate, string licenseName) {
			LicenseIssueDate = licenseIssueDate;
			TokenExpiryDate = tokenExpiryDate;
			LicenseName = licenseName;
		}

		public LicenseTryAllocateResponseMessage(string failureMessage) {
			FailureMessage = failureMessage;
		}

		public DateTime? LicenseIssueDate { get; private set; }

		public DateTime? TokenExpiryDate { get; private set; }

		public string LicenseName { get; private set; }

		public string FailureMessage { get; private set; }
	}
}
