-- Version 2 data: the units of measure. Their names, weights and decimals are loaded after this
-- step from Json/02-UnitType_data.json and Csv/UnitType_NumberOfDecimals.csv (DataUploads).

INSERT INTO UnitType (ID) VALUES (1);
INSERT INTO UnitType (ID) VALUES (2);
INSERT INTO UnitType (ID) VALUES (3);
INSERT INTO UnitType (ID) VALUES (4);
