using System;
using System.Text.RegularExpressions;

namespace ListEditor {
public static class SearchEngine{
 /// <summary>
 /// Plain text is escaped; a whole word has no letter, digit or underscore on either side. ^ and $
 /// match at each line, and a match gives up after two seconds.
 /// </summary>
 public static Regex Build(string query,bool matchCase,bool wholeWord,bool regex){string pattern=regex?query:Regex.Escape(query);if(wholeWord)pattern=@"(?<!\w)(?:"+pattern+@")(?!\w)";return new Regex(pattern,(matchCase?RegexOptions.None:RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)|RegexOptions.Multiline,TimeSpan.FromSeconds(2));}
 /// <summary>
 /// In regex mode the replacement expands $1 and ${name}; otherwise it goes in as written.
 /// </summary>
 public static string ReplaceAll(string text,Regex pattern,string replacement,bool regexMode,out int count){int replaced=0;string result=pattern.Replace(text,match=>{replaced++;return regexMode?match.Result(replacement):replacement;});count=replaced;return result;}
}
}
