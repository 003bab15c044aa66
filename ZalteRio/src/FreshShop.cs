using System;

namespace ZalteRio
{
	/// <summary>
	/// What a fresh product calls the shop, prints at the foot of its
	/// receipt and writes its money with, before the owner has set them.
	/// The pack's default language decides between the Arabic and the
	/// English words.
	/// </summary>
	public static class FreshShop
	{
		// Whether this product's words are the Arabic ones, read from the
		// pack's default language.
		static bool Arabic { get { return BrandPack.DefaultLanguage.StartsWith("ar", StringComparison.Ordinal); } }

		/// <summary>
		/// The shop's name at its first run.
		/// </summary>
		public static string ShopName
		{
			get
			{
				return Arabic ? "اسم المحل" : "My shop";
			}
		}

		/// <summary>
		/// The closing line of a receipt until the shop writes its own.
		/// </summary>
		public static string ReceiptFooter
		{
			get { return Arabic ? "شكراً لزيارتكم" : "Thank you for your visit"; }
		}

		/// <summary>
		/// The currency symbol for a fresh product's screen and receipt.
		/// </summary>
		public static string Currency
		{
			// The symbol comes from Host.Country; only the language choice is made here.
			get { return Arabic ? Host.Country.CurrencySymbolAr : Host.Country.CurrencySymbolEn; }
		}
	}
}
