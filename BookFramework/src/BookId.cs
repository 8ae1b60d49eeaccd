using System;
using System.IO;

namespace BookFramework
{
	/// <summary>
	/// 書籍IDを表します。
	/// </summary>
	public struct BookId
	{
		private readonly string _rawID;

		/// <summary>
		/// 無効な言語コードです。
		/// </summary>
		public const string InvalidLang = "XX";

		/// <summary>
		/// ID を取得します。
		/// </summary>
		public string ID { get; private set; }
		/// <summary>
		/// 言語を取得します。
		/// </summary>
		public string Lang { get; private set; }
		/// <summary>
		/// 言語が指定されているかどうかを取得します。
		/// </summary>
		public bool HasLang { get; private set; }
		/// <summary>
		/// 書籍がスタンダードコンテンツかどうかを取得します。
		/// </summary>
		public bool IsStand { get; private set; }
		/// <summary>
		/// 書籍がスタンダードコンテンツの試読用であるかどうかを取得します。
		/// </summary>
		public bool IsSample { get; private set; }
		/// <summary>
		/// 本紙つきコンテンツであるかどうかを取得します。
		/// </summary>
		public bool IsHontsuku { get; private set; }
		/// <summary>
		/// 期間限定掲載コンテンツであるかどうかを取得します。
		/// </summary>
		public bool IsLimitedFree { get; private set; }
		/// <summary>
		/// ID が設定されているかどうかを取得します。
		/// </summary>
		public bool IsSet => ID != null;

		/// <summary>
		/// このオブジェクトの文字列を返します。
		/// </summary>
		/// <returns>文字列。</returns>
		public override string ToString()
		{
			return _rawID;
		}

		/// <summary>
		/// 指定した書籍IDをParseし、コンストラクターを初期化します。
		/// </summary>
		/// <param name="id">解析する書籍ID。</param>
		public BookId(string id)
			: this()
		{
			// Any directory part and only the last extension are dropped, so "A-B-C-9-X.ja" gives
			// ID "A-B-C-9-X" and language "JA". A null id leaves ID null and every flag false.
			ID = Path.GetFileNameWithoutExtension(id);
			var lang = Path.GetExtension(id);

			if (!string.IsNullOrEmpty(lang))
			{
				lang = lang.TrimStart('.').Trim(' ').ToUpper(); // 拡張子部分から言語部を抽出
			}

			HasLang = !string.IsNullOrEmpty(lang) && lang != InvalidLang;
			Lang = HasLang ? lang : InvalidLang; // 言語部が空なら XX を格納しておく

			if (ID != null)
			{
				var bookIdSplit = ID.Split('-');

				// The fourth segment must be exactly "9".
				IsStand = bookIdSplit.Length > 3 && bookIdSplit[3] == "9"; // 発行年5桁目「9」はスタンダードコンテンツ
				// Only a standard book can be a sample, and any X, Y or Z anywhere in the fifth
				// hyphen segment counts, in either case.
				IsSample = IsStand && bookIdSplit.Length > 4 && bookIdSplit[4].ToUpper().IndexOfAny("XYZ".ToCharArray()) != -1; // 発行年6桁目が「X」「Y」「Z」のいずれかならば試読用のスタンダードコンテンツ

				IsHontsuku = ID.StartsWith("JPN-PHB-");

				IsLimitedFree = bookIdSplit.Length > 3 && bookIdSplit[3] == "G"; // 発行年5桁目「G」は期間限定掲載

			}

			// The text is rebuilt in normalized form. With no language, ToString returns ID alone,
			// which is null for a null id.
			_rawID = HasLang ? $"{ID}.{Lang}" : ID;
		}
		/// <summary>
		/// 指定したIDと言語コードをParseし、コンストラクターを初期化します。
		/// </summary>
		/// <param name="id">解析するID。</param>
		/// <param name="lang">コードをつくるのに使う言語コード。</param>
		public BookId(string id, string lang)
			: this(!string.IsNullOrEmpty(lang) ? $"{id}.{lang}" : id)
		{
		}

		/// <summary>
		/// 指定した文字列から書籍 ID に変換します。
		/// </summary>
		/// <param name="id">変換元の文字列。</param>
		public static explicit operator BookId(string id)
		{
			return new BookId(id);
		}

		/// <summary>
		/// 指定した 2 つの BookId オブジェクトが等しい値であるかどうかを表す値を返します。
		/// </summary>
		/// <param name="lhs">等しいかどうかを比較するオブジェクト。</param>
		/// <param name="rhs">等しいかどうかを比較するオブジェクト。</param>
		/// <returns>lhs と rhs が等しい場合は true。それ以外の場合は false。</returns>
		public static bool operator ==(BookId lhs, BookId rhs)
		{
			// Boxing both sides compares every field, so "abc.ja" equals "abc.JA" and "abc" equals
			// "abc.XX", because Lang is normalized first.
			return object.Equals(lhs, rhs);
		}
		/// <summary>
		/// 指定した 2 つの BookId オブジェクトの値が異なっているかどうかを表す値を返します。
		/// </summary>
		/// <param name="lhs">等しくないかどうかを比較するオブジェクト。</param>
		/// <param name="rhs">等しくないかどうかを比較するオブジェクト。</param>
		/// <returns>lhs と rhs が等しくない場合は true。それ以外の場合は false。</returns>
		public static bool operator !=(BookId lhs, BookId rhs)
		{
			return !(lhs == rhs);
		}
	}
}
