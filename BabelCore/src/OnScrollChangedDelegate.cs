namespace Babel
{
	/// <summary>
	/// OnScrollChangedDelegate ist ein Methodendelegat, der den Zeiger auf eine Methode kapselt.
	/// Er ermöglicht einen allgemeinen Zugriff auf diese Methode.
	/// </summary>
	public delegate void OnScrollChangedDelegate();
}
