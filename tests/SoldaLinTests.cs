/*
 * These tests check how ParameterDescription and WatchdogParameter map to XML through
 * XmlSerializer, and how WatchdogParameter reports changes. The sample document fills every member
 * of one parameter, with FaultIndicator as an attribute, and gives a second parameter only a name,
 * to show the defaults for absent items. WatchdogParameter is also serialized on its own to show
 * that Enabled stays out of the XML in both directions.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using SoldaLin;
using Xunit;

public class SoldaLinTests
{
    /// <summary>
    /// Address 24640 is 0x6040, and the "__n__" in Description is expected to come back as a line
    /// break.
    /// </summary>
    private const string Document = @"<?xml version=""1.0""?>
<ArrayOfParameterDescription>
  <ParameterDescription FaultIndicator=""true"">
    <BitField><string>Ready</string><string>Fault</string></BitField>
    <WatchdogValues><OnValue>-5</OnValue><OffValue>7</OffValue></WatchdogValues>
    <AccessLevel>2</AccessLevel>
    <Address>24640</Address>
    <Read>true</Read>
    <Write>false</Write>
    <Name>StatusWord</Name>
    <Scale>0.5</Scale>
    <Units>rpm</Units>
    <Description>Speed__n__rpm</Description>
  </ParameterDescription>
  <ParameterDescription>
    <Name>Plain</Name>
  </ParameterDescription>
</ArrayOfParameterDescription>";

    private static ParameterDescription[] ReadDocument(string xml)
    {
        return (ParameterDescription[])new XmlSerializer(typeof(ParameterDescription[])).Deserialize(new StringReader(xml));
    }

    [Fact]
    public void ReadingParameterFillsEveryMember()
    {
        ParameterDescription[] parameters = ReadDocument(Document);

        ParameterDescription p = parameters[0];
        Assert.True(p.FaultIndicator);
        Assert.Equal(new[] { "Ready", "Fault" }, p.BitField);
        Assert.Equal(-5, p.WatchdogValues.OnValue);
        Assert.Equal(7, p.WatchdogValues.OffValue);
        Assert.Equal(2, p.AccessLevel);
        Assert.Equal(24640, p.Address);
        Assert.True(p.Read);
        Assert.False(p.Write);
        Assert.Equal("StatusWord", p.Name);
        // Scale is compared as the string "0.5", so the text is kept as written, not parsed as a
        // number.
        Assert.Equal("0.5", p.Scale);
        Assert.Equal("rpm", p.Units);
        // The marker becomes Environment.NewLine, so the result depends on the platform running
        // the test.
        Assert.Equal("Speed" + Environment.NewLine + "rpm", p.Description);
        // A missing attribute gives false, and a missing element leaves Description null.
        Assert.False(parameters[1].FaultIndicator);
        Assert.Null(parameters[1].Description);
    }

    [Fact]
    public void WatchdogEnabledIsNotInXml()
    {
        var serializer = new XmlSerializer(typeof(WatchdogParameter));
        var writer = new StringWriter();
        serializer.Serialize(writer, new WatchdogParameter { Enabled = true, OnValue = 1 });
        Assert.DoesNotContain("Enabled", writer.ToString());
        Assert.Contains("<OnValue>1</OnValue>", writer.ToString());

        var read = (WatchdogParameter)serializer.Deserialize(new StringReader(
            "<WatchdogParameter><Enabled>true</Enabled><OffValue>3</OffValue></WatchdogParameter>"));
        // The Enabled element in the input is ignored, while OffValue beside it is still read.
        Assert.False(read.Enabled);
        Assert.Equal(3, read.OffValue);
    }

    [Fact]
    public void EnabledRaisesPropertyChangedOnlyOnChange()
    {
        var watchdog = new WatchdogParameter();
        int raised = 0;
        watchdog.PropertyChanged += (sender, e) =>
        {
            Assert.Equal("Enabled", e.PropertyName);
            raised++;
        };

        watchdog.Enabled = true;
        Assert.Equal(1, raised);
        // Setting the same value again raises nothing, so the count stays at 1.
        watchdog.Enabled = true;
        Assert.Equal(1, raised);
    }
}
