using Xunit;

namespace TcpIpManager.Tests
{
    public class RulesTests
    {
        [Fact]
        public void EncryptHidesCardDataAndKeepsOtherFields()
        {
            Assert.Equal("hello&ACCT=************1111&EXPDATE=****&CVV2=***&PWD=**&STREET=***&ZIP=*****&SWIPE=****=****&AMT=1.00",
                new DataEncryptor().Encrypt("hello&ACCT=4111111111111111&EXPDATE=1230&CVV2=123&PWD=pw&STREET=1 A&ZIP=12345&SWIPE=;411=1230&AMT=1.00"));
            Assert.Equal("ACCT=****=****&PWD=**=*&COMMENT1=a=b",
                new DataEncryptor().Encrypt("ACCT=4111=1111&PWD=pw=1&COMMENT1=a=b"));
        }

        [Fact]
        public void ParseNeedsFunctionAndParmList()
        {
            Assert.StartsWith("Function parameters are missing or invalid. Parameter = <FUNCTION>verisign&ACCT=************1111. Timestamp",
                new RequestValidator().Parse("<FUNCTION>verisign&ACCT=4111111111111111"));
            var validator = new RequestValidator();
            Assert.Equal("", validator.Parse("<FUNCTION>verisign<PARMLIST>h|1|2|ACCT=1"));
            Assert.Equal("verisign", validator.Function);
            Assert.Equal("h|1|2|ACCT=1", validator.ParmList);
        }
    }
}
