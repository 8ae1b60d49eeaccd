using System.Diagnostics.Contracts;

using BookFramework;

namespace LordaDor
{
	/// <summary>
	/// ファクトリークラスのインターフェイス。
	/// </summary>
	[ContractClass(typeof(Contracts.IFactoryContract))]
	public interface IFactory
	{
		///<summary>存在が未確認のファイルパスからインスタンスを起動する。</summary>
		[Pure]
		IBook CreateInstanceInfoOnly(string filePath);

		///<summary>ファイルよりインスタンスを起動する。</summary>
		[Pure]
		IBook CreateInstance(string filePath, XmdfProperty xmdfParam = null);

		///<summary>ファイルより顔画像だけを含んだブックを起動する。</summary>
		[Pure]
		IBook CreateInstanceForFaceImage(string filePath);

		///<summary>ストリーミング閲覧用のブックを起動する。</summary>
		[Pure]
		IBookStreaming CreateInstanceStreaming(string filePath, BookId bookId);

		///<summary>ファイル全体の情報を表示するダイアログを表示する。</summary>
		[Pure]
		System.Windows.Forms.Form CreateDetailDialog(string filePath);

		///<summary>xmdf本か。</summary>
		[Pure]
		bool IsXmdfBook { get; }
	}
}
