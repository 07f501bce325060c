<?xml version="1.0" encoding="utf-8"?>
<ValvarioGaugeLayout Title="Default">
  <Tabs>
    <Tab Header="Main">
      <Gauges>
        <Gauge Type="Dial" Title="Battery Voltage" Top="10" Left="10" Width="200" Height="200">
          <Runtime Name="BattVolts" />
        </Gauge>
        <Gauge Type="Numeric" Title="Output 1 Current" Top="10" Left="220" Width="150" Height="100">
          <Runtime Name="Out1Amps" />
        </Gauge>
      </Gauges>
    </Tab>
  </Tabs>
</ValvarioGaugeLayout>
