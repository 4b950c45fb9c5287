-- Version 1 data: the version row, the shared group "Інше" (DataUploads.ConvertGroupsFirmID keeps
-- it shared), the shared VAT rates (FirmID 0; each heads its own family, ParentID = ID), the
-- payment forms (PaymentType values) and the goods types (1 goods, 2 service).

INSERT INTO CRINFO (ProgramVer, DBVer) VALUES ('1.0', 0);

INSERT INTO GoodsGroup (ID, FirmID, Name) VALUES ('63862ca9-d6aa-4101-99f9-20047c54fb69', 0, 'Інше');

INSERT INTO Rate (ID, TypeID, Code, Amount, Letter, FirmID, ParentID) VALUES (1, 0, '1', 20, 'А', 0, 1);
INSERT INTO Rate (ID, TypeID, Code, Amount, Letter, FirmID, ParentID) VALUES (2, 0, '2', 7, 'Б', 0, 2);
INSERT INTO Rate (ID, TypeID, Code, Amount, Letter, FirmID, ParentID) VALUES (3, 0, '3', 0, 'В', 0, 3);

INSERT INTO PaymentForm (ID, Name) VALUES (0, 'Готівка');
INSERT INTO PaymentForm (ID, Name) VALUES (1, 'Картка');
INSERT INTO PaymentForm (ID, Name) VALUES (2, 'Передоплата');
INSERT INTO PaymentForm (ID, Name) VALUES (3, 'Кредит');
INSERT INTO PaymentForm (ID, Name) VALUES (201, 'Післяплата');

INSERT INTO GoodsType (ID) VALUES (1);
INSERT INTO GoodsType (ID) VALUES (2);
