using System;
using System.Collections.Generic;

namespace VELVARIA.Core.Utils
{
    public static class DataHelper
    {
        public static long GetFirmIDByTin(string tin)
        {
            // A purely numeric tax number becomes the ID as it is.
            return GetCrc32IDFromString(tin);
        }

        /// <summary>
        /// Вычисляет CRC32 ID из строки.
        /// ID будет числом. Всегда больше 2^62 чтобы
        /// в случае когда строка представила из себя число она не пересекла с такими же сгенерированными ID на стороне ДПС
        /// </summary>
        /// <returns>The crc32 ide value.</returns>
        /// <param name="value">Value.</param>
        public static long GetCrc32IDFromString(string value)
        {
            long result = 0;

            // Проверяем. это значение int64 или нет.
            // Для этого проверяем чтобы оно конвертировалось
            // И чтобы длина после преобразования была равна длине строки, то
            // есть нет потери точности.
            if ((!long.TryParse(value, out result) || result.ToString().Length != value.Length))
            {
                // Считаем CRC32 с приставкой "4" это номер для того чтобы был заведомо 64 битный id.
                result = 0x4000000000000000 | Crc32.GetCrc32Hash(value);
            }

            return result;
        }

        /// <summary>
        /// Формирует имя пользователя.
        /// </summary>
        /// <returns>The user name.</returns>
        /// <param name="Name">Имя.</param>
        /// <param name="Type">Тип.</param>
        /// <param name="Surname">Фамилия.</param>
        /// <param name="GivenName">Имя.</param>
        /// <param name="EDDRU">ДДРУ.</param>
        /// <param name="EDRPOU">ЕДРПОУ.</param>
        /// <param name="UserSerialNumber">Серийный номер.</param>
        /// <param name="Title">Название организации.</param>
        public static string FormUserName(string Name,
                                          int Type,
                                          string Surname,
                                          string GivenName,
                                          string EDDRU,
                                          string EDRPOU,
                                          string UserSerialNumber,
                                          string Title)
        {
            // Возможно формирование по ключу типа ФЛ
            string res = Surname + " " + GivenName;

            // Если имя пустое, то формируем имя исходя из того, какое поле заполнено
            if (string.IsNullOrWhiteSpace(res))
            {
                // Surname + " " + GivenName is never empty but is blank when both parts are blank.
                // The fallback order is Name, EDDRU, EDRPOU, UserSerialNumber, Title. If all are
                // blank, the single space is kept.
                if (!string.IsNullOrWhiteSpace(Name))
                {
                    res = Name;
                }
                else if (!string.IsNullOrWhiteSpace(EDDRU))
                {
                    res = EDDRU;
                }
                else if (!string.IsNullOrWhiteSpace(EDRPOU))
                {
                    res = EDRPOU;
                }
                else if (!string.IsNullOrWhiteSpace(UserSerialNumber))
                {
                    res = UserSerialNumber;
                }
                else if (!string.IsNullOrWhiteSpace(Title))
                {
                    res = Title;
                }
            }

            // Тип == 2, это ЮЛ, необходимо добавить (Печать) в этом случае
            if (Type == 2)
            {
                // The whole name is upper-cased before matching, so the full legal form is found
                // in any case and the result is all caps. The marker is appended with no space.
                res = res.ToUpper().Replace("ТОВАРИСТВО З ОБМЕЖЕНОЮ ВІДПОВІДАЛЬНІСТЮ", "ТОВ");
                res = res.ToUpper().Replace("ФІЗИЧНА ОСОБА ПІДПРИЄМЕЦЬ", "ФОП");
                res = res + "(Печатка)";
            }

            return res;
        }

        /// <summary>
        /// Both ends are included: 3..5 gives [3, 4, 5]. start &gt; end gives an empty list.
        /// </summary>
        public static List<long> GetRangeLst(long start, long end)
        {
            var list = new List<long>();

            for (long i = start; i <= end; i++)
            {
                list.Add(i);
            }

            return list;
        }

        /// <summary>
        /// Gets the GUID increment.
        /// </summary>
        /// <returns>The GUI d_incremen.</returns>
        /// <param name="guid">Guid.</param>
        public static Guid GetGuidIncrement(Guid guid)
        {
            // Вырезаем Соответствующие поля
            // Data4 byte[8],
            // Data3 ushort, 0xFFFF = 65535, !!! АРХИТЕКТУРА !!! (Сейчас LittleEndian)
            // Data2 ushort, 0xFFFF = 65535, !!! АРХИТЕКТУРА !!! (Сейчас LittleEndian)
            // Data1 uint, 0xFFFFFFFF = 4294967295, !!! АРХИТЕКТУРА !!!
            byte[] gbytes = guid.ToByteArray();
            // Byte order from least to most significant as the Guid's text form shows it, because
            // ToByteArray stores the first three fields little-endian. The text value goes up by
            // one, e.g. ...-0000000000ff becomes ...-000000000100.
            int[] byteOrder = new int[16] { 15, 14, 13, 12, 11, 10, 9, 8, 6, 7, 4, 5, 0, 1, 2, 3 };

            // Выполняем прибавление единицы с переносом в следующий байт
            // byte.MaxValue == 255
            for (var i = 0; i < 16; i++)
            {
                // 0xFF rolls to 0 and the carry moves on. An all-0xFF Guid leaves the loop and
                // throws.
                if (gbytes[byteOrder[i]] == byte.MaxValue)
                {
                    gbytes[byteOrder[i]] = 0;
                    continue;
                }

                gbytes[byteOrder[i]]++;
                return new Guid(gbytes);
            }

            throw new OverflowException("Не вдалося інкрементувати GUID");
        }

        /// <summary>
        /// Period.
        /// </summary>
        public class Period
        {
            public DateTime StartPeriod { get; set; }

            /// <summary>
            /// Inclusive end, one millisecond before the next period starts.
            /// </summary>
            public DateTime EndPeriod { get; set; }
        }

        /// <summary>
        /// Даты
        /// </summary>
        public static class DatePeriodSeparator
        {
            /// <summary>
            /// Разбивает период дат на интервалы по месяцам
            /// </summary>
            /// <returns>The period by month.</returns>
            /// <param name="dtBeg">Dt beg.</param>
            /// <param name="dtEnd">Dt end.</param>
            public static List<Period> SeparatePeriodByMonth(DateTime dtBeg, DateTime dtEnd)
            {
                // Splits [dtBeg, dtEnd) at the start of each month. dtBeg >= dtEnd gives an empty
                // list. Mid-month to the tenth two months later gives three pieces: the rest of
                // the first month, the whole second month, and the third month up to 1 ms before
                // dtEnd.
                List<Period> result = new List<Period>();

                DateTime start = dtBeg;

                while (true)
                {
                    if (start >= dtEnd)
                        break;

                    var finish = new DateTime();

                    try
                    {
                        DateTime nextMonth = start.AddMonths(1);
                        // Built from year and month only, so later pieces start at midnight with
                        // Kind Unspecified, whatever dtBeg's Kind was.
                        DateTime beginningOfnextMonth = new DateTime(nextMonth.Year, nextMonth.Month, 1);

                        // The last piece is cut at dtEnd, so dtEnd itself falls outside every
                        // piece.
                        finish = beginningOfnextMonth < dtEnd ? beginningOfnextMonth : dtEnd;

                        // Заворачиваем период в объект и помещаем в список.
                        result.Add(new Period
                        {
                            StartPeriod = start,
                            EndPeriod = finish.AddMilliseconds(-1)
                        });

                        // Следующий интервал начинается с даты окончания предыдущего
                        start = finish;

                    }
                    catch
                    {
                        // AddMonths throws past the last representable month. The loop then stops
                        // and returns the pieces made so far.
                        break;
                    }

                }

                return result;
            }
        }
    }
}
