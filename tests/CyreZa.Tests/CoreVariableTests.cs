using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Xml;
using CyreZa.Core;
using Valvario.Common;

namespace CyreZa.Tests;

public class CoreVariableTests
{
    private static VariableType<short> NewScaledShort()
    {
        // Display = raw * 0.5 - 40, as a temperature in half degrees with a 40 degree offset.
        return new VariableType<short>(null, 10, "Temperature")
        {
            BaseDataMultiplier = 0.5,
            BaseDataOffset = -40,
            RawMin = -1000,
            RawMax = 1000,
        };
    }

    [Fact]
    public void ScaledUpdateSetsRawValueAndSaveStoreFollowCalFileAndDevice()
    {
        var variable = NewScaledShort();

        variable.UpdateValue(10);

        Assert.Equal(100, variable.RawValue);
        Assert.Equal(10, variable.BaseValue);
        Assert.True(variable.SaveRequired);
        Assert.True(variable.StoreRequired);

        variable.OnVariableSaved();
        Assert.False(variable.SaveRequired);
        Assert.True(variable.StoreRequired);

        // The device reports the value back with a stored status, as after a download.
        Assert.Equal(DataTransferResult.Ok, variable.ReadFromBuffer(BitConverter.GetBytes((short)100)));
        Assert.False(variable.StoreRequired);

        // A value read from the device that differs from the saved one needs saving again.
        variable.ReadFromBuffer(BitConverter.GetBytes((short)120));
        Assert.Equal(20, variable.BaseValue);
        Assert.True(variable.SaveRequired);
        Assert.False(variable.StoreRequired);
    }

    [Fact]
    public void RawUpdateIsLimitedAndRoundedAndUnchangedValueRaisesNothing()
    {
        var variable = NewScaledShort();
        int changes = 0;
        variable.ValueChanged += (_, _) => changes++;

        variable.UpdateRawValue(5000);
        Assert.Equal(1000, variable.RawValue);

        variable.UpdateRawValue(-2.6);
        Assert.Equal(-3, variable.RawValue);

        variable.UpdateRawValue(-3);
        Assert.Equal(2, changes);

        var floating = new VariableType<float>(null, 11, "Ratio") { RawMin = 0, RawMax = 10 };
        floating.UpdateRawValue(2.25);
        Assert.Equal(2.25, floating.RawValue);
    }

    [Fact]
    public void RuntimeWithNoFirmwareLimitsShowsItsRawRange()
    {
        TestUiFactory.Install();
        // Display = raw * 2 + 10 over the raw range -32768..32767.
        var runtime = new Runtime(null, 7, "Engine Speed", "RPM", Valvario.Common.RuntimeTypes.UInt16, mult: 2, offset: 10);
        Assert.Equal((-65526d, 65544d), (runtime.DisplayMin, runtime.DisplayMax));
    }

    [Fact]
    public void DevicePacketsMatchRepliesByAddressTypeAndSentBytes()
    {
        // A 2-byte write as the serial devices send it, and the reply as the CAN device returns
        // it: the address already includes the offset and the data field is 4 bytes wide.
        var sent = new VariableDataPacket(200) { DataType = (int)VariableTypes.UInt16, DataOffset = 3, Data = new byte[] { 0x34, 0x12 } };
        var reply = new VariableDataPacket((int)VariableTypes.UInt16, 203, 0, new byte[] { 0x34, 0x12, 0x00, 0x00 });
        var otherValue = new VariableDataPacket((int)VariableTypes.UInt16, 203, 0, new byte[] { 0x35, 0x12, 0x00, 0x00 });
        var otherType = new VariableDataPacket((int)VariableTypes.Int16, 203, 0, new byte[] { 0x34, 0x12 });

        Assert.True(sent.IsMatch(reply));
        Assert.False(sent.IsMatch(otherValue));
        Assert.False(sent.IsMatch(otherType));
        Assert.False(sent.IsMatch(null!));

        // The update queue skips a packet that would write the same bytes to the same place, but
        // keeps the members of one variable that share its ID with different offsets.
        var queue = new ConcurrentQueue<VariableDataPacket>();
        queue.Enqueue(sent);
        Assert.Contains(new VariableDataPacket(203) { DataType = sent.DataType, Data = new byte[] { 0x34, 0x12 } }, queue);
        Assert.DoesNotContain(new VariableDataPacket(200) { DataType = sent.DataType, DataOffset = 5, Data = sent.Data }, queue);
    }

    [Fact]
    public void FactoryBuildsVariablesOfADeviceDefinition()
    {
        // The Variables element of a firmware definition (.mdef), read the way XMLHandler reads it.
        var doc = new XmlDocument();
        doc.LoadXml(
            "<Variables>" +
            "<Variable ID=\"1\" Abbreviation=\"IdleSpeed\" DataType=\"UInt16\" Mult=\"10\" Max=\"200\" />" +
            "<Variable ID=\"2\" Abbreviation=\"Trim\" DataType=\"Int16\" Offset=\"-5\" UnitsType=\"Unitless2DP\" />" +
            "<Variable ID=\"3\" Abbreviation=\"CalFileName\" DataType=\"String\" MaxLength=\"8\" />" +
            "<Variable ID=\"20\" Abbreviation=\"ScriptSlot\" DataType=\"Script\" />" +
            "<Variable ID=\"4\" DataType=\"UInt16\" />" +
            "</Variables>");

        var variables = new List<IVariable>();
        foreach (XmlNode node in doc.DocumentElement!.SelectNodes("Variable")!)
        {
            var type = XMLParser.AttributeToEnum<VariableTypes>(node, "DataType", VariableTypes.None);
            try
            {
                var variable = Factory.CreateVariable(null, node, type);
                if (variable != null)
                {
                    variables.Add(variable);
                }
            }
            catch (Exception)
            {
                // A node without an abbreviation is refused, as XMLHandler logs and skips it.
            }
        }

        Assert.Equal(new[] { "IdleSpeed", "Trim", "CalFileName", "ScriptSlot" }, variables.Select(v => v.Abbreviation));

        var idle = Assert.IsType<VariableType<ushort>>(variables[0]);
        Assert.Equal(200, idle.RawMax);
        idle.UpdateRawValue(250);
        Assert.Equal(200, idle.RawValue);
        Assert.Equal(2000, idle.BaseValue);
        Assert.Equal(2, variables[1].Decimals);

        var text = Assert.IsType<VariableString>(variables[2]);
        text.SetString("cal_file_name", false);
        Assert.Equal("cal_file", text.GetString());
        Assert.Equal(8, text.DataSize);

        var script = Assert.IsType<VariableScriptConfig>(variables[3]);
        Assert.False(script.IsEnabled);
    }

    [Fact]
    public void DefinitionAndCalFileDecimalsReadTheSameOnACommaDecimalLocale()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Variable ID=\"5\" Abbreviation=\"Ratio\" DataType=\"Float32\" Mult=\"0.5\" Max=\"10\" />");
            var ratio = Assert.IsType<VariableType<float>>(Factory.CreateVariable(null, doc.DocumentElement!, VariableTypes.Float32));
            Assert.Equal(0.5, ratio.BaseDataMultiplier);

            // The cal file entry a save writes here reads back the same value.
            ratio.UpdateRawValue(1.25);
            var text = new StringBuilder();
            var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true });
            ratio.WriteCalSettings(ref writer);
            writer.Flush();
            doc.LoadXml(text.ToString());
            ratio.UpdateRawValue(0);
            ratio.LoadFromCalFile(doc.DocumentElement!);
            Assert.Equal(1.25, ratio.RawValue);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void StringVariableReadsInBlocksAndWritesItsBytes()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<Variable ID=\"50\" Abbreviation=\"Name\" MaxLength=\"6\" />");
        var text = new VariableString(null, doc.DocumentElement!, VariableTypes.String);

        Assert.Equal(DataTransferResult.NextDataRequired, text.ReadFromBuffer("Eng"u8.ToArray(), 50));
        Assert.Equal(DataTransferResult.Ok, text.ReadFromBuffer("ine\0"u8.ToArray(), 53));
        Assert.Equal("Engine", text.GetString());
        Assert.False(text.StoreRequired);

        var buffer = new byte[4];
        Assert.Equal(3, text.WriteToBuffer(buffer, 53));
        Assert.Equal("ine"u8.ToArray(), buffer[..3]);
    }
}
