/*
 * Checks that BizComponent_MFN.DoProcess turns an HL7 v3 PRPM_IN401030UV01 message into one
 * his_unit row, keyed by the id extension of the assigned entity. DoProcess returns an empty
 * string on success and non-empty error text on failure. The constructor deletes that row first,
 * and xUnit makes a new instance for each test, so every test starts with no row for the ID.
 */
using IxviTra.Adapter.BizComponent.MFN;
using Xunit;

namespace IxviTra.Adapter.Tests
{
    [Collection("adapter")]
    public class MfnTests
    {
        /// <summary>
        /// Used as the id extension in every message and as the his_unit key that is checked.
        /// </summary>
        private const string Id = "T-MFN-01";

        public MfnTests()
        {
            Db.Exec("DELETE FROM HealthCare.his_unit WHERE id=@p0", Id);
        }

        /// <summary>
        /// When withOrganization is false, the whole organization element is left out, so name and
        /// code are ignored.
        /// </summary>
        private static string Message(string name, string code, bool withOrganization = true)
        {
            string organization = withOrganization
                ? "<assignedPrincipalOrganization><name><item><part value=\"" + name + "\" code=\"" + code + "\"/></item></name></assignedPrincipalOrganization>"
                : "";
            return "<PRPM_IN401030UV01 xmlns=\"urn:hl7-org:v3\"><assignedEntity><id root=\"2.16.156.10011.1.26\" extension=\"" + Id + "\"/>"
                + organization + "</assignedEntity></PRPM_IN401030UV01>";
        }

        [Fact]
        public void NewDepartmentIsInserted()
        {
            Assert.Equal("", new BizComponent_MFN().DoProcess(Message("骨科", "GK"), "MFN^Z2B"));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.his_unit WHERE id=@p0 AND name='骨科' AND pym='GK'", Id));
        }

        [Fact]
        public void KnownDepartmentIsUpdatedNotDoubled()
        {
            // The first call inserts the row. The second call, under another type, must update
            // that same row, leaving one row that holds the new name and code.
            new BizComponent_MFN().DoProcess(Message("骨科", "GK"), "MFN^Z2B");
            Assert.Equal("", new BizComponent_MFN().DoProcess(Message("骨伤科", "GSK"), "MFN^Z1A"));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.his_unit WHERE id=@p0", Id));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.his_unit WHERE id=@p0 AND name='骨伤科' AND pym='GSK'", Id));
        }

        [Theory]
        [InlineData("MFN^Z9Z")]
        [InlineData("MFN^Z3F")]
        public void TypeWithoutProcessorReturnsErrorTextAndWritesNothing(string type)
        {
            // A type with no processor must give back error text and insert nothing, not even with
            // a valid message body.
            Assert.NotEqual("", new BizComponent_MFN().DoProcess(Message("骨科", "GK"), type));
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM HealthCare.his_unit WHERE id=@p0", Id));
        }

        [Fact]
        public void MessageWithoutOrganizationReturnsErrorTextAndWritesNothing()
        {
            Assert.NotEqual("", new BizComponent_MFN().DoProcess(Message(null, null, false), "MFN^Z2B"));
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM HealthCare.his_unit WHERE id=@p0", Id));
        }
    }
}
