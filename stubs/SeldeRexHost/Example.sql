-- Example rows for the SeldeRex host stand-in, in the form CalcLoader writes them: run after
-- stubs/host/ConfigurationDb.sql on the same database. HistorianID 1 is PPA, SignalTypeID 1 ALOG and 2 DIGI.
INSERT INTO Measurement(SignalID, HistorianID, PointTag, SignalTypeID, SignalReference, Adder, Description, Enabled) VALUES
('00000000-0000-0000-0000-000000000001', 1, 'MW', 1, 'EX-AV1', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000002', 1, 'MVAR', 1, 'EX-AV2', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000003', 1, 'MVA', 1, 'EX-AV3', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000004', 1, 'AMPS_A', 1, 'EX-AV4', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000005', 1, 'AMPS_B', 1, 'EX-AV5', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000006', 1, 'AMPS_C', 1, 'EX-AV6', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000007', 1, 'KV', 1, 'EX-AV7', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000008', 1, 'UNIT', 2, 'EX-DV1', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000009', 1, 'AVR', 2, 'EX-DV2', 0, 'Measurement', 1),
('00000000-0000-0000-0000-000000000010', 1, 'CALC_MVA', 1, 'EX-AV8', 0, 'Measurement calculation', 1),
('00000000-0000-0000-0000-000000000011', 1, 'CALC_MVAR', 1, 'EX-AV9', 0, 'Measurement calculation', 1),
('00000000-0000-0000-0000-000000000012', 1, 'CALC_MVA2', 1, 'EX-AV10', 0, 'Measurement calculation', 1),
('00000000-0000-0000-0000-000000000013', 1, 'CALC_MVA3', 1, 'EX-AV11', 0, 'Measurement calculation', 1),
('00000000-0000-0000-0000-000000000014', 1, 'CALC_AVR', 2, 'EX-DV3', 0, 'Measurement calculation', 1),
('00000000-0000-0000-0000-000000000015', 1, 'MANUAL_BREAKER', 2, 'EX-DV4', 1, 'Measurement manual-entry value=1 cid=EX.BREAKER', 1);

INSERT INTO CustomActionAdapter(NodeID, AdapterName, AssemblyName, TypeName, ConnectionString, Enabled) VALUES
('c6f451cb-3935-4354-ad57-cf1d414297a3', 'CALC!MVA!1', 'SeldeRex.dll', 'SeldeRex.ElectricMvaFromMwAndMvar',
 'InputMeasurementKeys={00000000-0000-0000-0000-000000000001;00000000-0000-0000-0000-000000000002}; OutputMeasurements={00000000-0000-0000-0000-000000000010}; LagTime=1200; LeadTime=1200; TrackLastPublishedOutputs=True; UseLocalClockAsRealTime=true', 1),
('c6f451cb-3935-4354-ad57-cf1d414297a3', 'CALC!MVAR!1', 'SeldeRex.dll', 'SeldeRex.ElectricMvarFromMvaAndMw',
 'InputMeasurementKeys={00000000-0000-0000-0000-000000000003;00000000-0000-0000-0000-000000000001}; OutputMeasurements={00000000-0000-0000-0000-000000000011}; LagTime=1200; LeadTime=1200; TrackLastPublishedOutputs=True; UseLocalClockAsRealTime=true', 1),
('c6f451cb-3935-4354-ad57-cf1d414297a3', 'CALC!MVA2!1', 'SeldeRex.dll', 'SeldeRex.ElectricMvaFromAmpsAndKv',
 'InputMeasurementKeys={00000000-0000-0000-0000-000000000004;00000000-0000-0000-0000-000000000007}; OutputMeasurements={00000000-0000-0000-0000-000000000012}; LagTime=1200; LeadTime=1200; TrackLastPublishedOutputs=True; UseLocalClockAsRealTime=true', 1),
('c6f451cb-3935-4354-ad57-cf1d414297a3', 'CALC!MVA3!1', 'SeldeRex.dll', 'SeldeRex.ElectricMvaFrom3AmpsAndKv',
 'InputMeasurementKeys={00000000-0000-0000-0000-000000000004;00000000-0000-0000-0000-000000000005;00000000-0000-0000-0000-000000000006;00000000-0000-0000-0000-000000000007}; OutputMeasurements={00000000-0000-0000-0000-000000000013}; LagTime=1200; LeadTime=1200; TrackLastPublishedOutputs=True; UseLocalClockAsRealTime=true', 1),
('c6f451cb-3935-4354-ad57-cf1d414297a3', 'CALC!CMAVPS!1', 'SeldeRex.dll', 'SeldeRex.MaskingAVR',
 'InputMeasurementKeys={00000000-0000-0000-0000-000000000008;00000000-0000-0000-0000-000000000009}; OutputMeasurements={00000000-0000-0000-0000-000000000014}; LagTime=1200; LeadTime=1200; TrackLastPublishedOutputs=True; UseLocalClockAsRealTime=true', 1),
('c6f451cb-3935-4354-ad57-cf1d414297a3', 'CALC!MANUAL_ENTRY_PUBLISHER', 'SeldeRex.dll', 'SeldeRex.ManualEntryPublisher',
 'OutputMeasurements={FILTER ActiveMeasurements WHERE Description LIKE ''% manual-entry %''}; EvaluationMode=Scheduled; ScheduleInterval=60000; UseLocalClockAsRealTime=true; LagTime=1200; LeadTime=1200; TrackLastPublishedOutputs=True', 1);
