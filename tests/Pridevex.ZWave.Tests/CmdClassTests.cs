/*
 * Tests the command-class definitions model. One group checks the name lookups for classes,
 * commands and parameters. One writes a model to XML and reads it back. The rest check getParams,
 * which turns payload bytes into text lines. Most tests start from Shipped(), so they run against
 * the loaded shipped definitions; the others build a model in code with AddClass, AddCmd,
 * AddParam, AddAttrib, AddVariantGroup and AddEncapParam before decoding. getParams returns an
 * array of ArrayList, and the tests index first the entry and then the text line inside it.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;
using ZWaveCmdClass;
using Definitions = ZWaveCmdClass.ZW_cmd_classes.ZWaveCmdClass;
using ParamType = ZWaveCmdClass.ZW_cmd_classes.ParamType;

namespace Pridevex.ZWave.Tests
{
    public class CmdClassTests
    {
        /// <summary>
        /// Fails the calling test at once unless CmdClassInit reports ZW_CLASS_APPL, so later
        /// assertions never run against an empty model.
        /// </summary>
        private static Definitions Shipped()
        {
            Definitions defs = new Definitions();
            Assert.Equal(ZWaveCmdClsType.ZW_CLASS_APPL, defs.CmdClassInit());
            return defs;
        }

        [Fact]
        public void CmdClassInitReadsTheShippedDefinitionsOrFindsNone()
        {
            Definitions defs = Shipped();
            // Stored names come back in title case: "Basic", "Basic Report", "Switch Binary Set".
            Assert.Equal("Basic", defs.GetClass(32));
            Assert.Equal("Basic Report", defs.GetCmd(32, 3));
            Assert.Equal("Value", defs.GetParam(32, 3, 0));
            // A byte parameter with no attributes is shown as its name, " : " and two-digit hex,
            // so 0xFF gives "Value : 0xFF".
            Assert.Equal("Value : 0xFF", defs.getParams(32, 3, new byte[] { 0xFF })[0][0]);
            Assert.Equal("Switch Binary Set", defs.GetCmd(37, 1));

            Definitions none = new Definitions();
            // Pointing XMLcmdClassFile at a file that does not exist makes CmdClassInit return
            // ZW_CLASS_NONE, and class lookups then fall back to "Unknown Class".
            none.XMLcmdClassFile = Path.Combine(AppContext.BaseDirectory, "missing.xml");
            Assert.Equal(ZWaveCmdClsType.ZW_CLASS_NONE, none.CmdClassInit());
            Assert.Equal("Unknown Class", none.GetClass(32));
        }

        [Fact]
        public void NamesForKnownUnknownAndProtocolValues()
        {
            Definitions defs = Shipped();
            // An unknown command in a known class names the command in hex and the class by name.
            // An unknown class puts both numbers in hex, so 0x99 and 1 give "0x99" and "0x1".
            Assert.Equal("Unknown Cmd 0x9 in Basic", defs.GetCmd(32, 9));
            Assert.Equal("Unknown CmdClass 0x99, Cmd 0x1", defs.GetCmd(0x99, 1));
            Assert.Equal("Unknown Class", defs.GetClass(0x99));
            // Class 0x01 is reported as a protocol command while it has no entry. Once an entry is
            // added, GetCmd returns that class's title-cased name instead.
            Assert.Equal("Z-Wave protocol cmd", defs.GetCmd(0x01, 0x05));
            defs.AddClass(0x01, "ZWAVE_PROTOCOL");
            Assert.Equal("Zwave Protocol", defs.GetCmd(0x01, 0x05));
        }

        [Fact]
        public void AModelWrittenAsXmlIsReadBackWhole()
        {
            Definitions model = new Definitions();
            model.AddClass(32, "COMMAND_CLASS_BASIC");
            model.AddCmd(32, "BASIC_SET", false, 1);
            model.AddParam(32, 1, "Value", 0, ParamType.BYTE, "");
            model.AddAttrib(32, 1, 0, 0, new Definitions.ValueAttrib { hasDefines = true, showHex = true });
            model.AddAttrib(32, 1, 0, 1, new Definitions.BitFlag { flagName = "On", flagMask = 0xFF });
            model.AddCmd(32, "BASIC_GET", false, 2);
            model.AddCmd(32, "BASIC_REPORT", false, 3);
            model.AddParam(32, 3, "Value", 0, ParamType.BYTE, "");
            model.AddClass(37, "COMMAND_CLASS_SWITCH_BINARY");
            model.AddCmd(37, "SWITCH_BINARY_SET", false, 1);
            model.AddCmd(37, "SWITCH_BINARY_GET", false, 2);
            MultiCommand(model);

            // A GUID in the file name keeps runs from colliding on disk.
            string name = "model_" + Guid.NewGuid().ToString("N") + ".xml";
            // The file written carries a "new_" prefix, which is why ReadXml and the cleanup in
            // the finally block both use "new_" + name.
            model.WriteXml(name);
            try
            {
                Definitions read = new Definitions();
                read.ReadXml("new_" + name);
                // Upper-case identifiers written by the model are title-cased after reading, so
                // "COMMAND_CLASS_BASIC" becomes "Command Class Basic".
                Assert.Equal("Command Class Basic", read.GetClass(32));
                Assert.Equal("Basic Set", read.GetCmd(32, 1));
                Assert.Equal("Basic Get", read.GetCmd(32, 2));
                Assert.Equal("Switch Binary Get", read.GetCmd(37, 2));
                Assert.Equal("Value : On", read.getParams(32, 1, new byte[] { 0xFF })[0][0]);
                // Command 3's parameter has no attributes, so 0x07 stays in plain hex.
                Assert.Equal("Value : 0x07", read.getParams(32, 3, new byte[] { 0x07 })[0][0]);
                // A recursive command with a variant group comes back whole.
                ArrayList[] lines = read.getParams(0x8F, 1, new byte[] { 0x01, 0x03, 0x20, 0x03, 0xFF, 0x07 });
                // The length byte 0x03 opens the group, 0x20 (32) and 0x03 are named as Basic and
                // its report, and the last byte 0x07 is decoded as Tail, after the group.
                Assert.Equal("Command Class: COMMAND_CLASS_BASIC", lines[2][0]);
                Assert.Equal("Tail: 7", lines[5][0]);
            }
            finally
            {
                File.Delete("new_" + name);
            }
        }

        [Fact]
        public void UnknownClassesAndCommandsGiveOneLine()
        {
            Definitions defs = Shipped();
            // An unknown class yields one raw line that starts with the class and command in
            // decimal (0x99 is 153), separated by '|'.
            Assert.StartsWith("Class:153|1|", (string)defs.getParams(0x99, 1, new byte[] { 1 })[0][0]);
            Assert.Equal("Command Unknown:32|9", defs.getParams(32, 9, new byte[] { 1 })[0][0]);
        }

        /// <summary>
        /// A recursive command: a count, then a variant group of length, class and command. Command
        /// 1 ends with a tail, command 2 with a second variant group.
        /// </summary>
        private static void MultiCommand(Definitions defs)
        {
            defs.AddClass(0x8F, "COMMAND_CLASS_MULTI_CMD");
            // Both commands share the count parameter and the first variant group, and each is
            // added with the recursive flag set to true.
            for (byte cmd = 1; cmd <= 2; cmd++)
            {
                defs.AddCmd(0x8F, "MULTI_CMD_ENCAP_" + cmd, true, cmd);
                defs.AddParam(0x8F, cmd, "Number of Commands", 0, ParamType.BYTE, "amount");
                defs.AddVariantGroup(0x8F, cmd, "Encapsulated Command", 0, 1, new Definitions.Variant_Group { paramOffs = 0, sizeMask = 0xFF, sizeOffs = 0 });
                // The "length", "cmdclass" and "cmd" tags on the encapsulated parameters let the
                // decoder show the inner class and command by name.
                defs.AddEncapParam(0x8F, cmd, 0, 0, "Command Length", ParamType.BYTE, "length");
                defs.AddEncapParam(0x8F, cmd, 0, 1, "Command Class", ParamType.BYTE, "cmdclass");
                defs.AddEncapParam(0x8F, cmd, 0, 2, "Command", ParamType.BYTE, "cmd");
            }
            // Only command 1 gets the tail, at offset 4, after the group.
            defs.AddParam(0x8F, 1, "Tail", 4, ParamType.BYTE, "length");
            // Only command 2 gets a second variant group, which holds "Second Length".
            defs.AddVariantGroup(0x8F, 2, "Second", 1, 4, new Definitions.Variant_Group { paramOffs = 0, sizeMask = 0xFF });
            defs.AddEncapParam(0x8F, 2, 1, 3, "Second Length", ParamType.BYTE, "length");
        }

        [Fact]
        public void AParameterAfterAVariantGroupIsDecoded()
        {
            Definitions defs = Shipped();
            MultiCommand(defs);
            ArrayList[] lines = defs.getParams(0x8F, 1, new byte[] { 0x01, 0x03, 0x20, 0x03, 0xFF, 0x07 });
            Assert.Equal("Number of Commands: 1", lines[0][0]);
            Assert.Equal("Command Class: COMMAND_CLASS_BASIC", lines[2][0]);
            Assert.Equal("Command: BASIC_REPORT", lines[3][0]);
            Assert.Equal("Tail: 7", lines[5][0]);

            // A parameter the next variant group holds is decoded from that group.
            lines = defs.getParams(0x8F, 2, new byte[] { 0x01, 0x02, 0x20, 0x03, 0x05 });
            Assert.Equal(5, lines.Length);
            Assert.Equal("Second Length: 5", lines[4][0]);
        }

        [Fact]
        public void AVariantIsReadSignedAndAnInnerCommandWithoutParametersAddsNothing()
        {
            Definitions defs = Shipped();
            defs.AddClass(0x31, "COMMAND_CLASS_SENSOR_MULTILEVEL");
            defs.AddCmd(0x31, "SENSOR_MULTILEVEL_REPORT", false, 5);
            defs.AddParam(0x31, 5, "Size", 0, ParamType.BYTE, "");
            defs.AddParam(0x31, 5, "Reading", 1, ParamType.VARIANT, "");
            // sizeMask 0x07 on the size byte 0x02 gives two value bytes. Read signed, 0xFF 0xFE is
            // 0xFFFE, that is -2.
            defs.AddAttrib(0x31, 5, 1, 0, new Definitions.Variant { paramOffs = 0, sizeMask = 0x07, signed = true });
            Assert.Equal("Value = -2", defs.getParams(0x31, 5, new byte[] { 0x02, 0xFF, 0xFE })[1][1]);

            defs.AddClass(0x60, "COMMAND_CLASS_MULTI_CHANNEL");
            defs.AddCmd(0x60, "MULTI_CHANNEL_CMD_ENCAP", true, 6);
            defs.AddParam(0x60, 6, "Length", 0, ParamType.BYTE, "length");
            defs.AddParam(0x60, 6, "Command Class", 1, ParamType.BYTE, "cmdclass");
            defs.AddParam(0x60, 6, "Command", 2, ParamType.BYTE, "cmd");
            defs.AddParam(0x60, 6, "Data", 3, ParamType.VARIANT, "");
            defs.AddAttrib(0x60, 6, 3, 0, new Definitions.Variant { paramOffs = 0, sizeMask = 0xFF });
            // The inner class 0x20 and command 0x02 name BASIC_GET. That command has no
            // parameters, so the Data entry holds only its label.
            ArrayList[] lines = defs.getParams(0x60, 6, new byte[] { 0x03, 0x20, 0x02, 0x00 });
            Assert.Equal("Command: BASIC_GET", lines[2][0]);
            Assert.Equal(new ArrayList { "Data : " }, lines[3]);
        }

        [Fact]
        public void ARecursiveCommandOutsideAVariantGroupNamesTheInnerCommand()
        {
            Definitions defs = Shipped();
            defs.AddClass(0x60, "COMMAND_CLASS_MULTI_CHANNEL");
            defs.AddCmd(0x60, "CMD_ENCAP", true, 6);
            defs.AddParam(0x60, 6, "Command Class", 0, ParamType.BYTE, "cmdclass");
            defs.AddParam(0x60, 6, "Command", 1, ParamType.BYTE, "cmd");

            // Outside a variant group the "cmdclass" and "cmd" tags still resolve names: 0x20 then
            // 0x03 give COMMAND_CLASS_BASIC and BASIC_REPORT.
            ArrayList[] lines = defs.getParams(0x60, 6, new byte[] { 0x20, 0x03 });
            Assert.Equal("Command Class: COMMAND_CLASS_BASIC", lines[0][0]);
            Assert.Equal("Command: BASIC_REPORT", lines[1][0]);
            // A command the inner class lacks is shown as "unknown" with its decimal number.
            Assert.Equal("Command: unknown (9)", defs.getParams(0x60, 6, new byte[] { 0x20, 0x09 })[1][0]);
        }

        [Fact]
        public void ABitmaskNumbersItsBitsFromItsStartNumber()
        {
            Definitions defs = new Definitions();
            defs.AddClass(0x86, "COMMAND_CLASS_VERSION");
            defs.AddCmd(0x86, "SUPPORTED_REPORT", false, 1);
            defs.AddParam(0x86, 1, "Supported", 0, ParamType.BITMASK, "");
            defs.AddAttrib(0x86, 1, 0, 0, new Definitions.ParamDescLoc { paramDesc = 0xFF, paramStart = 0xFF });

            // 0x05 has bits 0 and 2 set, and with this attribute they are numbered from 1, so the
            // line reads [1,3].
            Assert.Equal("0x05 = [1,3]", defs.getParams(0x86, 1, new byte[] { 0x05 })[0][1]);
            // A second attribute of 8 moves the numbering to start after 8. Bits 0 and 2 of the
            // first byte become 9 and 11, and bit 0 of the next byte continues to 17.
            defs.AddAttrib(0x86, 1, 0, 1, 8);
            ArrayList lines = defs.getParams(0x86, 1, new byte[] { 0x05, 0x01 })[0];
            // With two bytes, the name goes on a line of its own, followed by one line per byte.
            Assert.Equal("Supported :", lines[0]);
            Assert.Equal("0x05 = [9,11]", lines[1]);
            Assert.Equal("0x01 = [17]", lines[2]);
        }

        [Fact]
        public void AMultiArrayFieldIsNamedFromTheTableItsSelectorPicks()
        {
            Definitions defs = new Definitions();
            defs.AddClass(0x71, "COMMAND_CLASS_ALARM");
            defs.AddCmd(0x71, "ALARM_REPORT", false, 5);
            defs.AddParam(0x71, 5, "Type", 0, ParamType.BYTE, "");
            defs.AddParam(0x71, 5, "Status", 1, ParamType.STRUCT_BYTE, "");
            ArrayList tables = new ArrayList();
            tables.Add(new ArrayList { new Definitions.BitFlag { flagName = "Idle", flagMask = 0 } });
            tables.Add(new ArrayList { new Definitions.BitFlag { flagName = "Low", flagMask = 1 }, new Definitions.BitFlag { flagName = "High", flagMask = 2 } });
            // The field takes its name from the table that the Type byte picks: 0x01 masked by
            // 0x0F selects table 1 (Low, High), and the value 0x02 matches High.
            defs.AddAttrib(0x71, 5, 1, 0, new Definitions.MultiArryField
            {
                fieldName = "Level", fieldMask = 0x0F, shifter = 0, paramOffs = 0, valueMask = 0xFF, valueOffs = 0, fieldEnum = tables
            });

            ArrayList[] lines = defs.getParams(0x71, 5, new byte[] { 0x01, 0x02 });
            Assert.Equal("Type : 0x01", lines[0][0]);
            Assert.Equal("Level High = 0x02", lines[1][1]);
            // Type 0x05 selects no table, since there are only two, so the value falls back to
            // hex: "Level 0x02".
            Assert.Equal("Level 0x02", defs.getParams(0x71, 5, new byte[] { 0x05, 0x02 })[1][1]);
        }
    }
}
