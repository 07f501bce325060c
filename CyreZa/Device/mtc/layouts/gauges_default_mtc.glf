<?xml version="1.0" encoding="utf-8"?>
<ValvarioGaugeLayout Title="Default">
  <Tabs>
    <Tab Header="Main">
      <Gauges>
        <Gauge Type="Dial" Title="Engine Speed" Top="10" Left="10" Width="200" Height="200">
          <Runtime Name="EngRPM" />
        </Gauge>
        <Gauge Type="Numeric" Title="Oil Temperature" Top="10" Left="220" Width="150" Height="100">
          <Runtime Name="EngOilTemp" />
        </Gauge>
      </Gauges>
    </Tab>
  </Tabs>
</ValvarioGaugeLayout>
