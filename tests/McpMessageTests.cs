using System.IO;
using AlmeZo.CALLEDOR.MCP;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    public class McpMessageTests
    {
        static readonly Mcp Sample = new Mcp().Int32(1, 0x01020304).UInt16(2, 0x0506).Group(3, new Mcp().Str(4, "x").Array(5, new Mcp().Int64(6, -2)));

        [Fact]
        public void EachByteOrderDecodesItsOwnEncodingAndGroupsKnowTheirRoot()
        {
            foreach (Message m in new[] { Message.FromNetworkStream(Sample.Network(), 0, Sample.Network().Length), Message.FromHostStream(Sample.Host(), 0, Sample.Host().Length) })
            {
                Assert.Equal(0x01020304, m.Elements.GetById(1).GetInt32());
                Assert.Equal(0x0506, m.Elements.GetById(2).GetUint16());
                Message group = m.Elements.GetById(3).GetGroup();
                Message item = group.Elements.GetById(5).GetElementArray()[0].GetGroup();
                Assert.Equal(-2L, item.Elements.GetById(6).GetInt64());
                Assert.Same(m, item.Root);
            }
        }

        [Fact]
        public void ATruncatedMessageOrOneInTheOtherByteOrderIsRejected()
        {
            byte[] body = Sample.Network();
            Assert.Throws<InvalidDataException>(() => Message.FromNetworkStream(body, 0, body.Length - 1));
            Assert.Throws<InvalidDataException>(() => Message.FromHostStream(body, 0, body.Length));
        }
    }
}
