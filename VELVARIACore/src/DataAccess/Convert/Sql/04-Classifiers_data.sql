-- Version 4 data: a short list of the UKTZED codes of goods and the DKPP codes of services, for the
-- goods card's pickers and the goods import (not the whole classifiers). The headings 2204, 2205,
-- 2207 and 2208 are those whose goods with excise need excise stamps, but for the four codes of
-- ethyl alcohol (ReceiptPositionViewModel.IsNeedToScanExciseStamp); the rest are common goods.

INSERT INTO UKTZED (Code, Name) VALUES ('2204109800', 'Вина ігристі, інші');
INSERT INTO UKTZED (Code, Name) VALUES ('2205101000', 'Вермути та інші вина виноградні натуральні з доданням рослинних або ароматичних речовин, у посудинах місткістю 2 л або менше, з фактичною концентрацією спирту 18 об.% або менше');
INSERT INTO UKTZED (Code, Name) VALUES ('2207100010', 'Спирт етиловий неденатурований з концентрацією спирту 80 об.% або більше');
INSERT INTO UKTZED (Code, Name) VALUES ('2207200010', 'Спирт етиловий та інші спиртові дистиляти, денатуровані, будь-якої концентрації');
INSERT INTO UKTZED (Code, Name) VALUES ('2208201200', 'Коньяк у посудинах місткістю 2 л або менше');
INSERT INTO UKTZED (Code, Name) VALUES ('2208601100', 'Горілка з концентрацією спирту 45,4 об.% або менше, у посудинах місткістю 2 л або менше');
INSERT INTO UKTZED (Code, Name) VALUES ('2208701000', 'Лікери у посудинах місткістю 2 л або менше');
INSERT INTO UKTZED (Code, Name) VALUES ('2208909110', 'Спирт етиловий неденатурований з концентрацією спирту менш як 80 об.%, у посудинах місткістю 2 л або менше');
INSERT INTO UKTZED (Code, Name) VALUES ('2208909910', 'Спирт етиловий неденатурований з концентрацією спирту менш як 80 об.%, у посудинах місткістю більше 2 л');
INSERT INTO UKTZED (Code, Name) VALUES ('0401201100', 'Молоко та вершки, не згущені, без додання цукру, з вмістом жиру більш як 1 мас.%, але не більш як 3 мас.%, у первинних упаковках місткістю не більш як 2 л');
INSERT INTO UKTZED (Code, Name) VALUES ('1701991000', 'Цукор білий');
INSERT INTO UKTZED (Code, Name) VALUES ('1905903000', 'Хліб без додання меду, яєць, сиру або фруктів');
INSERT INTO UKTZED (Code, Name) VALUES ('2201101100', 'Води мінеральні природні негазовані');
INSERT INTO UKTZED (Code, Name) VALUES ('2203000100', 'Пиво солодове в пляшках');

INSERT INTO DKPPTYPE (Num, Name) VALUES ('56.10', 'Послуги ресторанів і пересувних закладів харчування');
INSERT INTO DKPPTYPE (Num, Name) VALUES ('95.23', 'Послуги щодо ремонтування взуття та шкіряних виробів');
INSERT INTO DKPPTYPE (Num, Name) VALUES ('96.01', 'Послуги щодо прання та хімічного чищення текстильних і хутряних виробів');
INSERT INTO DKPPTYPE (Num, Name) VALUES ('96.02', 'Послуги перукарень і салонів краси');
