/*
 * Splits script text into a lazy sequence of tokens, each tagged with the 1-based row and column
 * where it starts. The constructor removes carriage returns once, and every enumeration rescans
 * that text from the start with its own counters, so one instance can be enumerated again. Each
 * pass skips whitespace and comments, takes the longer of the one- or two-character operator
 * forms, and reads strings, numbers, identifiers and keywords. An unrecognised character becomes a
 * one-character Invalid token. String contents are checked with the escape patterns at the bottom
 * and then unescaped through the lookup table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NiVE2.CodeDom.PropertyScript
{
	class Lexer : IEnumerable<Token>
	{
		private string state = "";
		public Lexer(string statement)
		{
			// Removing every '\r' up front means a CRLF break counts as one '\n', so row and
			// column counting only has to handle '\n'.
			state = statement.Replace("\r", "");
		}
		/// <summary>
		/// Returns the normalised text, which differs from the constructor argument when that
		/// contained carriage returns.
		/// </summary>
		public string Statement
		{
			get { return this.state; }
		}
		/// <summary>
		/// The iterator produces tokens one at a time, so scanning stops wherever the caller stops
		/// enumerating; each loop pass either yields exactly one token or skips one comment.
		/// </summary>
		public IEnumerator<Token> GetEnumerator()
		{
			// row and col describe the next unread character; each token records them before col
			// is advanced past its text.
			int row = 1;
			int pos = 0;
			int col = 1;

			while (pos < state.Length)
			{
				while (pos < state.Length && char.IsWhiteSpace(state[pos]))
				{
					if (state[pos] == '\n')
					{
						row += 1;
						// Setting col to 0 and then adding 1 below puts the first character of the
						// new line at column 1.
						col = 0;
					}
					col += 1;
					pos += 1;
				}
				// Trailing whitespace ends the scan without yielding an extra token.
				if (pos >= state.Length)
				{
					break;
				}

				Token current = null;
				switch (state[pos])
				{
					case '(':
						current = new Token(TokenType.LParenthesis, row, col);
						pos += 1;
						col += 1;
						break;

					case ')':
						current = new Token(TokenType.RParenthesis, row, col);
						pos += 1;
						col += 1;
						break;

					// Two-character operators share one pattern: pos moves past the first
					// character, a lookahead picks the longer form, and col gains one inside that
					// branch plus one after it. For "==" at column 4 the token gets column 4 and
					// col ends at 6.
					case '=':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.Equal, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.Substitution, row, col);
						}
						col += 1;
						break;

					case ';':
						current = new Token(TokenType.StatementEnd, row, col);
						pos += 1;
						col += 1;
						break;

					// "+=" becomes SubstitutionAdd and "++" becomes Increment; "+++" yields
					// Increment then Add because scanning resumes after the pair.
					case '+':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.SubstitutionAdd, row, col);
							col += 1;
							pos += 1;
						}
						else if (pos < state.Length && state[pos] == '+')
						{
							current = new Token(TokenType.Increment, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.Add, row, col);
						}
						col += 1;
						break;

					case '-':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.SubstitutionSubtract, row, col);
							col += 1;
							pos += 1;
						}
						else if (pos < state.Length && state[pos] == '-')
						{
							current = new Token(TokenType.Decrement, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.Subtract, row, col);
						}
						col += 1;
						break;

					case '*':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.SubstitutionMultiple, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.Multiple, row, col);
						}
						col += 1;
						break;

					case '/':
						pos += 1;
						if (pos < state.Length)
						{
							if (state[pos] == '=')
							{
								current = new Token(TokenType.SubstitutionDivide, row, col);
								col += 1;
								pos += 1;
							}
							else if (state[pos] == '/')
							{
								// A line comment stops before its '\n', leaving that character to
								// the whitespace skip, which advances row and resets col.
								while (pos < state.Length && state[pos] != '\n') { pos += 1; }
								continue;
							}
							else if (state[pos] == '*')
							{
								var sp = pos;
								while (pos < state.Length)
								{
									if (pos - sp > 1 && state[pos] == '/' && state[pos - 1] == '*')break;
									if (state[pos] == '\n')
									{
										row += 1;
										col = 0;
									}
									col += 1;
									pos += 1;
								}
								// Moves past the closing '/'; for an unterminated comment pos
								// passes the end and the outer loop finishes without a token.
								col += 1;
								pos += 1;
								continue;
							}
							else
								current = new Token(TokenType.Divide, row, col);
						}
						else
							current = new Token(TokenType.Divide, row, col);
						col += 1;
						break;

					case '%':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.SubstitutionReminder, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.Reminder, row, col);
						}
						col += 1;
						break;

					case ',':
						current = new Token(TokenType.Separator, row, col);
						pos += 1;
						col += 1;
						break;

					case '<':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.LessThanEquals, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.LessThan, row, col);
						}
						col += 1;
						break;

					case '>':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.GraterThanEqual, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.GraterThan, row, col);
						}
						col += 1;
						break;

					case '!':
						pos += 1;
						if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.NotEqual, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.Not, row, col);
						}
						col += 1;
						break;
					case '|':
						pos += 1;
						if (pos < state.Length && state[pos] == '|')
						{
							current = new Token(TokenType.OrCondition, row, col);
							col += 1;
							pos += 1;
						}
						else if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.SubstitutionOr, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.Or, row, col);
						}
						col += 1;
						break;
					case '&':
						pos += 1;
						if (pos < state.Length && state[pos] == '&')
						{
							current = new Token(TokenType.AndCondition, row, col);
							col += 1;
							pos += 1;
						}
						else if (pos < state.Length && state[pos] == '=')
						{
							current = new Token(TokenType.SubstitutionAnd, row, col);
							col += 1;
							pos += 1;
						}
						else
						{
							current = new Token(TokenType.And, row, col);
						}
						col += 1;
						break;
					case '{':
						current = new Token(TokenType.LBrace, row, col);
						pos += 1;
						col += 1;
						break;
					case '}':
						current = new Token(TokenType.RBrace, row, col);
						pos += 1;
						col += 1;
						break;
					case '[':
						current = new Token(TokenType.LBracket, row, col);
						pos += 1;
						col += 1;
						break;
					case ']':
						current = new Token(TokenType.RBracket, row, col);
						pos += 1;
						col += 1;
						break;
					case '"':
						pos += 1;
						// bposs marks the first character after the opening quote; the loop below
						// stops at the closing quote, a line break or the end of the text.
						var bposs = pos;
						while (pos < this.state.Length && this.state[pos] != '\n')
						{
							// A backslash escapes the next character, so an escaped quote does not
							// end the string. A string also stops at a line break.
							if (this.state[pos] == '"') break;
							if (this.state[pos] == '\\' && pos + 1 < this.state.Length && this.state[pos + 1] != '\n') pos += 1;
							pos += 1;
						}
						// str is the raw content between the quotes, with escapes still in
						// backslash form.
						var str = this.state.Substring(bposs, pos - bposs);
						var m = nonescape.Match(str);

						// The string is invalid when no closing quote came before a line break or
						// the end, or when nonescape finds a backslash sequence outside the escape
						// set; the raw content is then kept on the token.
						if (pos >= this.state.Length || this.state[pos] == '\n' || (m != null && !string.IsNullOrEmpty(m.Value)))
						{
							current = new Token(TokenType.InvalidString, row, col, str.TrimEnd('\r'));
						}
						else
						{
							// Known escapes are replaced left to right, so the raw content a\\n
							// becomes a backslash followed by n, not a line break.
							str = escape.Replace(str, (x) => escapeDictionary[x.Value]);
							current = new Token(TokenType.String, row, col, str);
						}
						// Steps past the closing quote. col then grows by the whole literal: for
						// "ab" starting at column 5, pos - bposs is 3, so col becomes 9.
						pos += 1;
						col += (pos - bposs) + 1;
						break;
					default:
						// A number may start with a digit or with a '.' directly followed by a
						// digit, so ".5" is a number while a lone '.' falls through to Invalid.
						if (char.IsNumber(this.state[pos]) || ('.' == this.state[pos] && pos + 1 < this.state.Length && char.IsNumber(this.state[pos + 1])))
						{
							var bpos = pos;
							while (pos < this.state.Length && (char.IsNumber(this.state[pos]))) pos += 1;
							// At most one decimal point is taken, so "1.2.3" scans as 1.2 followed
							// by the number .3.
							if (pos < this.state.Length && '.' == this.state[pos])
							{
								pos += 1;
								while (pos < this.state.Length && char.IsNumber(this.state[pos])) pos += 1;
							}
							// Every number becomes a double, integers included.
							current = new Token(TokenType.Number, row, col, Double.Parse(this.state.Substring(bpos, pos - bpos)));

							col += pos - bpos;
						}
						else if (
							('A' <= this.state[pos] && 'Z' >= this.state[pos])
							||
							('a' <= this.state[pos] && 'z' >= this.state[pos])
							||
							'_' == this.state[pos])
						{
							// Identifiers start with an ASCII letter or underscore and may then
							// contain digits, so "x1" is one identifier while "1x" is the number 1
							// followed by identifier x.
							var bpos = pos;
							while (
								pos < this.state.Length && (
								('A' <= this.state[pos] && 'Z' >= this.state[pos])
								||
								('a' <= this.state[pos] && 'z' >= this.state[pos])
								||
								('_' == this.state[pos])
								||
								(char.IsNumber(this.state[pos]))))
								pos += 1;

							var x = this.state.Substring(bpos, pos - bpos);
							// Keyword checks are exact and case-sensitive, so "Return" or "TRUE"
							// become ordinary identifiers; "var" becomes a Type token carrying its
							// text.
							if ("return".Equals(x))
							{
								current = new Token(TokenType.Return, row, col);
							}
							else if ("if".Equals(x))
							{
								current = new Token(TokenType.If, row, col);
							}
							else if ("else".Equals(x))
							{
								current = new Token(TokenType.Else, row, col);
							}
							else if ("try".Equals(x))
							{
								current = new Token(TokenType.Try, row, col);
							}
							else if ("catch".Equals(x))
							{
								current = new Token(TokenType.Catch, row, col);
							}
							else if ("var".Equals(x))
							{
								current = new Token(TokenType.Type, row, col, x);
							}
							else if ("true".Equals(x) || "false".Equals(x))
							{
								current = new Token(TokenType.Boolean, row, col, Boolean.Parse(x));
							}
							else if ("null".Equals(x))
							{
								current = new Token(TokenType.Null, row, col);
							}
							else
							{
								current = new Token(TokenType.Identifier, row, col, x);
							}

							col += pos - bpos;
						}
						else
						{
							var bpos = pos;
							// Any other character becomes a one-character Invalid token and
							// scanning resumes after it.
							current = new Token(TokenType.Invalid, row, col);
							pos += 1;

							col += pos - bpos;

						}
						break;
				}

				yield return current;
			}
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		/// <summary>
		/// Matches a backslash followed by one of the eleven escape characters; every possible
		/// match is a key in escapeDictionary.
		/// </summary>
		static Regex escape = new Regex(@"\\[0abfnrtv'""\\]", RegexOptions.Compiled);
		/// <summary>
		/// Matches an unescaped backslash, one with no backslash or an even run of them before it,
		/// followed by a character outside the escape set, such as \q; in \\q the pair is an
		/// escaped backslash, so no match.
		/// </summary>
		static Regex nonescape = new Regex(@"(?<!\\)(?:\\\\)*\\[^0abfnrtv'""\\]", RegexOptions.Compiled);
		/// <summary>
		/// Maps each two-character escape to the single character it stands for.
		/// </summary>
		private static Dictionary<string, string> escapeDictionary = new Dictionary<string, string>()
		{
			{ @"\0", "\0" },
			{ @"\a", "\a" },
			{ @"\b", "\b" },
			{ @"\f", "\f" },
			{ @"\n", "\n" },
			{ @"\r", "\r" },
			{ @"\t", "\t" },
			{ @"\v", "\v" },
			{ @"\""", "\"" },
			{ @"\'", "\'" },
			{ @"\\", "\\" }
		};
	}
}
