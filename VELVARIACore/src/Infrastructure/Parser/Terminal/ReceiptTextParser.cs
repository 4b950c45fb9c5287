/*
 * Turns the plain text of a card terminal receipt into a key/value dictionary. Parse splits the
 * text into non-empty lines and checks each line's start against the keys in parseSettings. On a
 * match it splits the line on whitespace and runs that key's strategies in order, storing each
 * Result under its Key, so a later matching line overwrites an earlier value. Prepare rebuilds the
 * strategies on every Parse, which resets their Results between calls. A strategy picks a value by
 * word position, by the word after a keyword, or by the words before another strategy's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VELVARIA.Core.Infrastructure.Parser.Terminal
{
	internal class ReceiptTextParser
	{
		private readonly string receipt;
		private Dictionary<string, string> terminalParams = new Dictionary<string, string>();
		private readonly Dictionary<string, ParsingStrategy[]> parseSettings = new Dictionary<string, ParsingStrategy[]>();

		internal ReceiptTextParser(string receipt)
		{
			this.receipt = receipt;
		}

		internal Dictionary<string, string> Parse()
		{
			terminalParams.Clear();
			Prepare();

			var lines = receipt.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

			foreach (var line in lines)
			{
				foreach (var settings in parseSettings)
				{
					if (line.StartsWith(settings.Key, StringComparison.OrdinalIgnoreCase))
					{
						// An empty separator array splits on any whitespace, and empty entries are
						// dropped.
						string[] entries = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);

						foreach (ParsingStrategy strategy in settings.Value)
						{							
							strategy.Parse(entries);							
							// Result is not cleared when a strategy finds nothing, so its previous
							// value, or null if it never matched, is written again.
							terminalParams[strategy.Key] = strategy.Result;
						}
					}
				}				
			}
			
			// Add cannot collide here only because the dictionary was cleared at the start and no
			// strategy uses this key.
			terminalParams.Add("signVerif", "0");
			return terminalParams;
		}

		private void Prepare()
		{
			parseSettings.Clear();

			var amountInUAHstrategy = new ParsingByPosition("amount", 1);
			parseSettings.Add("СУМА", new ParsingStrategy[] { amountInUAHstrategy });

			// The same pan instance serves both card lines and must run before issuerName, which
			// reads its Result.
			var pan = new ParsingByPosition("pan", 0, true);
			var issuerName = new ParsingByFollowingString("issuerName", pan);

			parseSettings.Add("MASTER", new ParsingStrategy[] { pan, issuerName });
			parseSettings.Add("VISA", new ParsingStrategy[] { pan, issuerName });

			var terminalIdByKeyWord = new ParsingByPrecedingString("terminalId", "ТЕРМIНАЛ");
			// Date and time are counted from the line's end: the last word is the time and the one
			// before it the date.
			var date = new ParsingByPosition("date", 1, true);
			var time = new ParsingByPosition("time", 0, true);

			parseSettings.Add("ТЕРМIНАЛ", new ParsingStrategy[] { terminalIdByKeyWord, date, time });

			// If the word after the keyword equals the given check value, approvalCode is left
			// unchanged.
			var approvalCodeByKeyWord = new ParsingByPrecedingString("approvalCode", "АВТОРИЗАЦІЇ", "ЧЕК");
			var invoiceNumber = new ParsingByPosition("invoiceNumber", 0, true);

			parseSettings.Add("КОД АВТОРИЗАЦІЇ", new ParsingStrategy[] { approvalCodeByKeyWord, invoiceNumber });

			var rrn = new ParsingByPrecedingString("rrn", "RRN");

			parseSettings.Add("RRN", new ParsingStrategy[] { rrn });
		}



		private void ExtractValuesFromLine(string[] entries, (string key, int position)[] valuesMap)
		{
			foreach (var value in valuesMap)
			{
				int pos = value.position;
				string key = value.key;

				if (entries.Length >= pos + 1 && !terminalParams.ContainsKey(key))
				{
					terminalParams.Add(key, entries[pos]);
				}
			}
		}

		private abstract class ParsingStrategy
		{
			public abstract void Parse(string[] words);
			public ParsingStrategy(string key)
			{
				this.Key = key;
			}

			public string Key { get; }
			public string Result { get; set; }
		}

		private class ParsingByPosition: ParsingStrategy
		{
			public ParsingByPosition(string key, int position, bool reverse = false): base(key)
			{
				this.Position = position;
				this.Reverse = reverse;
			}

			public int Position { get; }
			public bool Reverse { get; }

			public override void Parse(string[] words)
			{
				if (words.Length == 0) return;

				// With Reverse, Position counts from the end: for three words and Position 0, pos
				// is 2; a Position beyond the word count gives a negative pos and no result.
				int pos = Reverse ? words.Length - Position - 1 : Position;

                if (pos < 0 || words.Length < pos + 1) return;

                Result = words[pos];
			}
		}

		private class ParsingByPrecedingString : ParsingStrategy
		{
			public ParsingByPrecedingString(string key, string precedingString, string safeCheckValue = null) : base(key)
			{
				this.PrecedingString = precedingString;
				this.SafeCheckValue = safeCheckValue;
			}

			public string PrecedingString { get; }
			public string SafeCheckValue { get;  }

			public override void Parse(string[] words)
			{
				for (int idx = 0; idx < words.Length; idx++)
				{
					// Only the first word that starts with the keyword and is not last on the line
					// is used; the comparison with SafeCheckValue is exact and case-sensitive.
					if (words[idx].StartsWith(PrecedingString, StringComparison.OrdinalIgnoreCase) && idx + 1 != words.Length)
					{
						if (SafeCheckValue == words[idx + 1]) return;
						Result = words[idx + 1];
						return;
					}
				}
			}
		}

		private class ParsingByFollowingString : ParsingStrategy
		{
			public ParsingByFollowingString(string key, ParsingStrategy connectedStrategy) : base(key)
			{
				this.ConnectedStrategy = connectedStrategy;
			}

			public ParsingStrategy ConnectedStrategy { get;  }
			public object StringBuilder { get; private set; }

			public override void Parse(string[] words)
			{
				// Depends on the connected strategy having already run on this line or on an
				// earlier one.
				if (ConnectedStrategy == null || ConnectedStrategy.Result == null) return;

				string searchKey = ConnectedStrategy.Result; 
                
				// Scans from the end for a word starting with the connected Result and joins every
				// word before it; for example, the words VISA, GOLD and a card number matching pan
				// give issuerName "VISA GOLD". A match at index 0 is skipped.
				for (int i = words.Length - 1; i >= 0; i--)
				{
					if (words[i].StartsWith(searchKey, StringComparison.OrdinalIgnoreCase) && i != 0)
					{
						var builder = new StringBuilder();

						for (int j = 0; j < i; j++)
						{
							builder.Append(words[j]);
							builder.Append(" ");
						}

						Result = builder.ToString().TrimEnd();
						return;
					}
				}
			}
		}

	}
}
