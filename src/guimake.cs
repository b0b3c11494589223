using System;
using System.IO;
using System.Text;
using System.Collections;

namespace GuiMake
{
	class Entry
	{
		/**************************************************************************
		 **************************************************************************/
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				ThrowError("Usage: guimake <input file> <output file>");
			}
			
			string inputFile = args[0].Trim();
			string outputFile = args[1].Trim();
			
			FileParser parser = new FileParser();
			parser.Parse(inputFile);
			
			// Expanded before the output file is opened, since an import in a macro body may fail.
			StringBuilder text = parser.GetText();
			
			// Output is written as ASCII, so characters outside that range come out replaced.
			using (StreamWriter writer = new StreamWriter( outputFile, false, Encoding.ASCII))
            {
                writer.Write(text);
            }
		}
		/**************************************************************************
		 **************************************************************************/
		public static void ThrowError(string msg)
		{
			// Waits for a key so the message stays visible when run from a window, then exits with
			// -1.
			Console.WriteLine(msg + "\n");
			Console.Read();
			Environment.Exit(-1);
		}

	}

	public class FileParser
	{
		Token firstToken = null;

		/**************************************************************************
		 **************************************************************************/
		public FileParser()
		{
		}

		/**************************************************************************
		 **************************************************************************/
		public StringBuilder GetText()
		{
			Token tok = firstToken;
			FuncCallToken call;
			FuncDef def;
			
			StringBuilder txt = new StringBuilder();
			
			for (; tok != null; tok = tok.Next)
			{
				// Calls to names with no definition produce no output.
				if (tok.Type == TokenType.FuncCall)
				{
					call = (FuncCallToken)tok;
					def = FuncDef.GetFuncDef(call.Name);
					if(def != null)
					{
						txt.Append(def.GetText(call.Args));
					}
				}
				else
				{
					txt.Append(tok.Text);
				}
			}
			
			return txt;
		}

		/**************************************************************************
		 **************************************************************************/
		public Token Parse(string file)
		{
			string wholeText;
			
			if (!File.Exists(file))
			{
				Entry.ThrowError("The file '" + file + "' does not exist.");
			}
			
			using (StreamReader reader = new StreamReader(file, Encoding.ASCII))
            {
                wholeText = reader.ReadToEnd();
            }
            
            firstToken = ParseText(ref wholeText);
        
            return firstToken;
		}

		/**************************************************************************
		 **************************************************************************/
		static Token ParseText(ref string text)
		{
			Token first = null;
			Token last = null;
			int start = 0;
			int end = 0;
			Token tok = Parser.ReadToken(ref text, start, ref end);
			
			while(tok != null)
			{
				// Definitions are registered as they are met and produce no output tokens, so a
				// call is only recognised after its #define.
				if(tok.Type == TokenType.FuncDef)
				{
					new FuncDef((FuncDefToken)tok);
				}
				else
				{
					if(tok.Type == TokenType.Import)
					{
						FileParser fp = new FileParser();
						// The imported file's whole token chain replaces the import token; its
						// definitions go into the shared static table.
						tok = fp.Parse(((ImportToken)tok).File);
					}
					
					if(tok != null)
					{
						if (first == null)
						{
							first = tok;
						}
						else
						{
							last.Next = tok;
						}
						
						last = tok;
						
						// Walks to the tail because tok may be the head of an imported chain
						// rather than a single token.
						for (; last.Next != null; last = last.Next) {}
					}
				}
				
				start = end;
				tok = Parser.ReadToken(ref text, start, ref end);
			}			
			
			return first;
		}		
	}

	public class FuncDef
	{
		private static Hashtable _funcList = new Hashtable();
		private string     _name;
		private ParArgs    _params;
		
		private bool	   _parsed;
		private int        _defStart;
		private string	   _wholeStr;
		private Token      _tokStart;
		
		/**************************************************************************
		 **************************************************************************/
		public static FuncDef GetFuncDef(string name)
		{
			return ((FuncDef)_funcList[name]);
		}		
		
		/**************************************************************************
		 **************************************************************************/
		public FuncDef(FuncDefToken tok)
		{
			_parsed = false;
			_name = "";
			_wholeStr = tok.Text;
			_defStart = 0;
			
			string funcArgs = "";
			// After this call _defStart points just past the parameter list, which is where the
			// body begins.
			Parser.ReadNameAndArgs(ref _wholeStr, 0, ref _defStart, ref _name, ref funcArgs);
			_params = new ParArgs(funcArgs);
			
			// A later definition of the same name, e.g. from a file imported twice, replaces the
			// earlier one.
			_funcList[_name] = this;
		}
		
		/**************************************************************************
		 **************************************************************************/
		private void Parse()
		{
			// The body is tokenised once, on first use, then reused for every call.
			if(_parsed)
			{
				return;
			}
			
			_tokStart = null;
			
			Token tok, last;
			
			last = null;
			
			int start = _defStart;
			int end = 0;
			// Passing _params makes parameter names inside the body come out as Argument tokens.
			tok = Parser.ReadToken(ref _wholeStr, start, ref end, _params);
			
			//Parse the stuff in the #define....#end block
			while(tok != null)
			{
                 if(_tokStart == null)
				{
					_tokStart = tok;
				}
				else
				{
					last.Next = tok;
				}
					
				last = tok;
				
				start = end;
				tok = Parser.ReadToken(ref _wholeStr, start, ref end, _params);
			}
			
			_parsed = true;
		}
		
		/**************************************************************************
		 **************************************************************************/
		public StringBuilder GetText(ParArgs arguments)
		{
			if(!_parsed)
			{
				Parse();
			}

			StringBuilder txt = new StringBuilder();
			FuncCallToken call;
			FuncDef def;
			int index;
			ParArgs args;

			Token tok = _tokStart;

			for(; tok != null; tok = tok.Next)
			{
				if(tok.Type == TokenType.Import)
				{
					// In a body, an import target that is a parameter name takes the file path from
					// the matching call argument; any other target is the file path itself.
					index = _params.Find(((ImportToken)tok).File);
					FileParser fp = new FileParser();
					fp.Parse(index >= 0 ? arguments[index] : ((ImportToken)tok).File);
					txt.Append(fp.GetText());
				}
				else if (tok.Type == TokenType.Text)
				{
					txt.Append( tok.Text );
				}
				else if(tok.Type == TokenType.Argument)
				{
					// The token text is the parameter name itself, so it is looked up again to
					// find its position.
					index = _params.Find(tok.Text);
					if(index >= 0)
					{
						txt.Append(arguments[index]);
					}
				}
				else if(tok.Type == TokenType.FuncCall)
				{
					call = (FuncCallToken)tok;
					def = GetFuncDef(call.Name);
					if(def != null)
					{
						// Arguments of a nested call that name this macro's parameters are
						// replaced by this call's values before expanding.
						args = call.Args.SubstituteArgs(_params, arguments);
						txt.Append(def.GetText(args));
					}
				}
				else
				{
					txt.Append(tok.Text);
				}
			}
			
			return txt;
		}
		
	}

	public class ParArgs
	{
		private const int MAX_ARGS = 20;
		
		private string[] _args;
		private int      _argCount;
		
		/**************************************************************************
		 **************************************************************************/
		public string this[int index]
		{
			get
            {
				// Missing arguments expand to an empty string instead of failing, so a call may
				// pass fewer arguments than declared.
				if(index >= _argCount)
				{
					return "";
				}
				return _args[index];
			}
		}
		
		/**************************************************************************
		 **************************************************************************/
		public int Count
		{
			get
            {
				return _argCount;
			}
		}
		
		/**************************************************************************
		 **************************************************************************/
		public int Find(string argName)
		{
			for(int i = 0; i < _argCount; ++i)
			{
				if(argName == _args[i])
				{
					return i;
				}
			}
			return -1;
		}
		
		/**************************************************************************
		 * States:
		 *		0 - looking for an argument
		 *		1 - reading non-quoted arg
		 *		2 - in double quoted arg
		 *		3 - in single quoted arg
		 * 		4 - in completed quoted arg
		 **************************************************************************/
		public ParArgs(string txt)
		{
			// Expects the full parenthesised list; "()" gives zero arguments.
			if(txt[0] != '(' || txt[txt.Length-1] != ')')
			{
				Entry.ThrowError("ParArgs; text does not start with '(' and end with ')': \n" + txt);
			}
			
			_argCount = 0;
			_args = new string[MAX_ARGS];
			int state = 0;
			string parsedArg = "";
			char ch;
			
			// Skips the outer parentheses. A comma inside quotes stays in the argument; an
			// unquoted argument is trimmed.
			for(int i = 1; i < txt.Length-1; ++i)
			{
				ch = txt[i];
				
				switch(state)
				{
					case 0:
					{
						parsedArg = "";
						
						if(Char.IsWhiteSpace(ch))
						{
							continue;
						}
						
						// A comma with no argument before it adds an empty one, e.g. "(a,,b)"
						// gives "a", "", "b".
						if(ch == ',')
						{
							//Empty argument
						 	AddArg("");
						 	continue;
						}
						else if(ch == '"')
						{
							state = 2;
							continue;
						}
						else if(ch == '\'')
						{
							state = 3;
							continue;
						}
						else
						{
							parsedArg += ch;
						 	state = 1;
						 	continue;
						}
					}
					case 1:
					{
						if(ch == ',')
						{
							AddArg(parsedArg.Trim());
							state = 0;
						}
						else
						{
							parsedArg += ch;
						}
						break;
					}
					case 2:
					{
						if(ch == '"')
						{
							AddArg(parsedArg);
							state = 4;
						}
						else
						{
							parsedArg += ch;
						}
						break;
					}
					case 3:
					{
						if(ch == '\'')
						{
							AddArg(parsedArg);
							state = 4;
						}
						else
						{
							parsedArg += ch;
						}
						break;
					}
					case 4:
					{
						//The quoted argument is complete; everything up to the
						//next comma is ignored, e.g. the spaces in:
						//'arg'  ,
						
						if(ch == ',')
						{
							state = 0;
						}
						break;
					}
				}	
			}
			
			// A list ending in a comma leaves state at 0, so no trailing empty argument is added;
			// a closed quoted argument (4) was already added at its closing quote.
			if(state > 0 && state < 4)
			{
				//Add the last argument
				if(state == 1)
				{
					parsedArg = parsedArg.Trim();
				}
				
				AddArg(parsedArg);
			}
			
		}
		
		/**************************************************************************
		 **************************************************************************/
		public void AddArg(string txt)
		{
			// Arguments past the twentieth are silently dropped.
			if(_argCount >= MAX_ARGS)
			{
				return;
			}
		
			_args[_argCount] = txt;
			
			_argCount += 1;
		}
		
		/**************************************************************************
		 **************************************************************************/
		public ParArgs SubstituteArgs(ParArgs keys, ParArgs values)
		{
			ParArgs newArgs = new ParArgs("()");
			int index;
			
			for(int i = 0; i < _argCount; ++i)
			{
				index = keys.Find(_args[i]);
				
				if(index >= 0)
				{
					newArgs.AddArg(values[index]);
				}
				else
				{
					newArgs.AddArg(_args[i]);
				}
			}
			
			return newArgs;
		}
		
	}
	
	public class Parser
	{
		public Parser()
		{
		}
		
		/**************************************************************************
		 **************************************************************************/
		public static void ReadNameAndArgs(
				ref string txt, int start, ref int end, 
				ref string name, ref string argStr)
		{
			int i = start;
			
			//Read spaces
			while(i < txt.Length && Char.IsWhiteSpace(txt[i]))
			{
				++i;
			}
			
			//Read name
			for(; i < txt.Length && IsNameChar(txt[i]); ++i)
			{
				name += txt[i];
			}
			
			// Name length is checked before the caller's string, so a name passed in non-empty
			// would skip this check.
			if(name.Length <= 0)
			{
				Entry.ThrowError("Function def has no name: \n" + txt);
			}
			
			//Now we may get paranethesis, and must collect everything to
			//a closing parenthesis, or to the end of the file.
			if(i < txt.Length && txt[i] == '(')
			{
				end = i + 1;//Skip previous paren
				
				int parenCount  = 1;
				
				while(end < txt.Length && parenCount > 0)
				{
					if(txt[end] == '(')
					{
						++parenCount;
					}
					else if(txt[end] == ')')
					{
						--parenCount;
					}	
					
					++end;
				}				
				
				// Includes both parentheses; an unclosed list runs to the end of the text.
				argStr = txt.Substring(i, end-i);
				
				return;
			} 
			
			//No ()'s no arguments
			argStr = "()";
			
			// With no '(' the character after the name is consumed as well.
			end = i + 1;
		}
		
		/**************************************************************************
		 *
		 **************************************************************************/
		public static Token ReadToken(ref string txt, int start, ref int end)
		{
			return ReadToken(ref txt, start, ref end, null);
		}
		
		/**************************************************************************
		 * Reads a single token from the text file, using the optional ParArgs
		 * to detirmine if we are reading an argument or not.
		 *
		 * This has to be the most order dependent section of code, because each
		 * of the ReadxxxxToken needs to fail in the right order.
		 *
		 * For instance if someone does:
		 *
		 * $$args
		 *		#hello#end
		 * $$end
		 * 
		 * ReadArg would need to fail, because hello is not a substitutable argument
		 * so ReadFuncDef would have to fail because #hello does not specify end
		 * of def, so ReadFuncCall would have to fail because hello is not a function
		 * and finally ReadText would catch it because it was an unrecognisable stinrg
		 **************************************************************************/
		public static Token ReadToken(ref string txt, int start, ref int end, 
						ParArgs args)
		{
			// An empty text or a start past the last character ends the token stream; callers stop
			// looping when null comes back.
			if(txt.Length <= 0 || start > (txt.Length-1))
			{
				return null;
			}
		
			int argIndex = -1;
			
			// Import is tried before everything else, so inside a macro body a parameter named
			// like "#import..." never shadows it.
			if(ReadImport(ref txt, start, ref end))
			{
				return new ImportToken( txt.Substring(start, end-start) );
			}
		
			// Arguments are only recognised when parameters are given, that is while parsing a
			// #define body, and take priority over definitions and calls.
			if(args != null && ReadArg(ref txt, start, ref end, args, ref argIndex))
			{
				++numTokens;
				return new ArgumentToken( args[argIndex] );
			}
		
			if(ReadFuncDef(ref txt, start, ref end))
			{
				++numTokens;
				return new FuncDefToken( txt.Substring(start, end-start) );
			}
			
			if(ReadFuncCall(ref txt, start, ref end))
			{
				++numTokens;
				return new FuncCallToken( txt.Substring(start, end-start) );
			}
			
			if(ReadText(ref txt, start, ref end, args))
			{
				++numTokens;
				return new TextToken( txt.Substring(start, end-start) );
			}
			
			return null;
		}
		
		/**************************************************************************
		 **************************************************************************/
		static int numTokens = 0;

		/**************************************************************************
		 * Letters, digits and '_' make up a macro or parameter name.
		 **************************************************************************/
		private static bool IsNameChar(char ch)
		{
			return Char.IsLetterOrDigit(ch) || ch == '_';
		}

		/**************************************************************************
		 **************************************************************************/
		private static bool ReadArg(ref string txt, int start, ref int end, 
			ParArgs args, ref int argIndex)
		{
			for(int i = 0; i < args.Count; ++i)
			{
				// A parameter name counts only as a whole word, not inside a longer name.
				int after = start + args[i].Length;
				if(args[i].Length > 0 &&  txt.IndexOf(args[i], start) == start &&
					(start == 0 || !IsNameChar(txt[start-1])) &&
					(after >= txt.Length || !IsNameChar(txt[after])))
				{
					end = after;
					argIndex = i;
					return true;
				}
			}
			
			return false;
		}
		
		/**************************************************************************
		 **************************************************************************/
		private static bool ReadImport(ref string txt, int start, ref int end)
		{
			//'#import' must start at specified spot
			if(txt.IndexOf("#import", start) != start)
			{
				return false;
			}
			
			//Skip the #import
			end = start + 8;
			
			//Look for another non whitespace character, to give the name
			for(; (end < txt.Length) && (txt[end] <= ' '); ++end) {}
			
			//Read until the characters are whitespace again
			for(; (end < txt.Length) && (txt[end] > ' '); ++end) {}
			
			return true;
		}
		
		/**************************************************************************
		 * reads in a full function defintion
		 **************************************************************************/
		private static bool ReadFuncDef(ref string txt, int start, ref int end)
		{
		
			//'#define' must start at specified spot
			if(txt.Length-start < 7 || txt.Substring(start, 7) != "#define")
			{			
				return false;
			}

			//'#end' must end it.
			int endIndex = txt.IndexOf("#end", start);
			if(endIndex < start)
			{
				return false;
			}
			
			// Four is the length of "#end", so end lands just past the closing marker.
			end = endIndex + 4;
			
			return true;
		}
		
		/**************************************************************************
		 **************************************************************************/
		private static bool ReadFuncCall(ref string txt, int start, ref int end)
		{
			//'#' must start at specified spot
			if(txt[start] != '#' || txt.Length < 2)
			{
				return false;
			}
			
			int parenCount = 0;
			start++;
			end = start;
			
			//Look for the stuff inside the parethesis
			//so we can verify it is not inside a #def area.  If it is, then
			//we have a two nested function calls
			while(end < txt.Length)
			{
				// Whitespace outside parentheses ends the call, so "#name rest" stops after
				// "name".
				if(parenCount <= 0 && Char.IsWhiteSpace(txt[end]))
				{
					break;
				}
				else if(txt[end] == '(')
				{
					++parenCount;
				}
				else if(txt[end] == ')')
				{
					// A ')' with no open '(' belongs to an enclosing construct, so end is stepped
					// back to leave it out of this call.
					if(parenCount <= 0)
					{
						end = end - 1;
						break;
					}
					parenCount--;
					if(parenCount <= 0)
					{
						break;
					}
				}
				else if(parenCount <= 0 && !IsNameChar(txt[end]))
				{
					// Any other character after a name with no list ends the call and stays in the
					// text, like the ')' above.
					end = end - 1;
					break;
				}
				end = end + 1;
			}
			
			// Moves end past the character that stopped the scan, keeping it inside the text.
			if(end < txt.Length)
			{
				end = end + 1;
			}

			//Now verify the token read is a defined function
			string funcStr = "";
			
			for(; start < txt.Length && IsNameChar(txt[start]); ++start)
			{
				funcStr += txt[start];
			}

			// Succeeds only for names already in the definition table; any other '#word' falls
			// through to ReadText.
			if(FuncDef.GetFuncDef(funcStr) != null)
			{
				return true;
			}
			
			return false;
		}
		
		/**************************************************************************
		 **************************************************************************/
		private static bool ReadText(ref string txt, int start, ref int end, 
						ParArgs args)
		{
			int tokenEnd = 0;
			end = start;
			int argIndex = 0;
			
			while(end < txt.Length)
			{			
				// Text runs up to the next position where any other token kind would start, so
				// each text token is the longest stretch of plain characters.
				if(	(args != null && ReadArg(ref txt, end, ref tokenEnd, args, ref argIndex)) ||
						ReadFuncDef(ref txt, end, ref tokenEnd) 	||
						ReadImport(ref txt, end, ref tokenEnd)	||
						ReadFuncCall(ref txt, end, ref tokenEnd) )
				{
					break;
				}
	
				++end;
			}
			
			// False only when a token starts right at start, which ReadToken would already have
			// accepted.
			if(end > start)
			{
				return true;
			}
			
			return false;
		}
		
	}

	public enum TokenType
	{
		None = 0,
		Text,
		FuncDef,
		FuncCall,
		Argument,
		Import
	};
	
	public class Token
	{		
		protected TokenType _type;
		public    TokenType Type
		{
			get{return _type;}
		}
		
		protected string _txt;
		public    string Text
		{
			get {return _txt;}
		}
		
		public Token Next = null;
		
		public Token(string txt)
		{
			_type = TokenType.None;
			_txt = txt;
		}
	}
		
	public class TextToken : Token
	{
		public TextToken(string txt) : base(txt)
		{
			_type = TokenType.Text;
		}
	}

	public class FuncDefToken : Token
	{
		public FuncDefToken(string txt) : base(txt)
		{
			_type = TokenType.FuncDef;
			// Strips the leading "#define" (7 chars) and trailing "#end" (4 chars); e.g. "#define
			// f(a) x#end" gives " f(a) x".
			_txt = txt.Substring(7, txt.Length-7-4);
		}
	}
		
	public class FuncCallToken : Token
	{
		private string _name;
		public  string Name
		{
			get {return _name;}
		}
		
		private ParArgs    _args;
		public  ParArgs Args
		{
			get {return _args;}
		}		
		
		public FuncCallToken(string txt) : base(txt)
		{
			_type = TokenType.FuncCall;
			
			_name = "";			
			string funcArgs = "";
			
			int end = 0;
			Parser.ReadNameAndArgs(ref txt, 1, ref end, ref _name, ref funcArgs);
			
			_args = new ParArgs(funcArgs);
		}
	}
		
	public class ArgumentToken : Token
	{
		public ArgumentToken(string txt) : base(txt)
		{
			_type = TokenType.Argument;
		}
	}
		
	public class ImportToken : Token
	{
		string _file;
		
		public ImportToken(string txt) : base(txt)
		{
			_type = TokenType.Import;
			
			int i = txt.IndexOf("#import");
			if(i != 0)
			{
				Entry.ThrowError("ImportToke: string does not start with '#import': " + txt);
			}
			
			// Everything after "#import", trimmed, is taken as the file name.
			_file = txt.Substring(7).Trim();
		}
		
		public string File { get {return _file;} }
	}
}
