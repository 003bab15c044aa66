using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ZalteRio
{
	// A receipt printer that arrives after the shop is set up must work
	// without a reinstall. This is the readiness model the till refreshes to
	// find out whether a printer is ready, installable or absent.
	public static class PrinterPresence
	{
		public const string Ready = "ready";
		public const string Installable = "installable";
		public const string None = "none";

		// One enumerated device, host-agnostic so the decisions test with no
		// registry and no spooler.
		public sealed class Device
		{
			public bool Ready;
			public bool CanCreateQueue;
			public string Role = "";
			public string Vendor = "";
			public string Model = "";
			public string Queue = "";
		}

		// Ready: a queue is present and usable now. Installable: a device
		// that a queue can be created for. None: nothing found.
		public sealed class State
		{
			public string Kind = None;
			public string Queue = "";
			public string Model = "";
			public bool IsReady { get { return Kind == Ready; } }
			public bool IsNone { get { return Kind == None; } }

			// What a matched printer is called: its model when known, else
			// its queue.
			public string Label { get { return Model.Length > 0 ? Model : Queue; } }
		}

		// A virtual printer is never a till printer.
		static readonly Regex VirtualRx = new Regex(
			@"pdf|xps|onenote|\bfax\b|send to|document writer|snagit|image writer"
			+ @"|print to file|microsoft print|foxit|nitro|bullzip|primopdf|dopdf"
			+ @"|cutepdf|evernote|webex|anydesk printer|teamviewer printer",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		public static bool IsVirtual(string queue)
		{
			// A blank queue name counts as virtual, so it can never be chosen as a till printer.
			return string.IsNullOrWhiteSpace(queue) || VirtualRx.IsMatch(queue);
		}

		// A coarse "this is a receipt printer" test on a queue name, covering
		// the usual receipt-printer families; virtual printers never qualify.
		static readonly Regex ReceiptRx = new Regex(
			@"^solsatec |\bpos[- ]?(58|76|80)|\bpos\s*printer\b"
			+ @"|\bxp[- ]?(58|76|80|n160|q\d+|t\d+|c\d+|d\d+|h\d+)|\bxprinter\b"
			+ @"|\btm[- ]?(t|u|m|l|p)\d|\breceipt\b|\bthermal\b|\b(58|80)\s*mm\b"
			+ @"|\brongta\b|\bgprinter\b|\bbixolon\b|\bsrp[- ]?\d|\bcitizen\s+c?t|\bct[- ]?s\d"
			+ @"|\bstar\s+(tsp|mc|sp)|\btsp\d|\bsewoo\b|\bhprt\b|\bzjiang\b|\bgoojprt\b"
			+ @"|\bsunmi\b|\bepson\s+tm\b|\bcustom\s+kube",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		public static bool LooksLikeReceipt(string queue)
		{
			// The name is trimmed before matching because the pattern anchors at the start.
			return !IsVirtual(queue) && ReceiptRx.IsMatch((queue ?? "").Trim());
		}

		// The one decision. Precedence: a configured queue that is actually
		// installed, then a ready receipt-printer device whose queue is
		// installed, then an installed queue whose name looks like a receipt
		// printer, then a receipt or label printer a queue can be created
		// for, then nothing.
		public static State Decide(string configured, IList<string> installed,
			IList<Device> devices)
		{
			var result = new State();
			var names = new List<string>();
			if (installed != null)
				foreach (var n in installed) if (!string.IsNullOrWhiteSpace(n)) names.Add(n.Trim());
			var want = (configured ?? "").Trim();
			// A configured queue wins only when it is still installed and not a virtual printer;
			// otherwise the search goes on.
			if (want.Length > 0 && !IsVirtual(want) && Contains(names, want))
			{
				result.Kind = Ready; result.Queue = want;
				result.Model = ModelOf(devices, want);
				return result;
			}
			// A ready device counts only if its queue is among the installed names.
			if (devices != null)
				foreach (var d in devices)
					if (d != null && d.Role == "receipt_printer" && d.Ready
						&& !string.IsNullOrWhiteSpace(d.Queue) && Contains(names, d.Queue))
					{ result.Kind = Ready; result.Queue = d.Queue.Trim(); result.Model = (d.Model ?? "").Trim(); return result; }
			// Installed order decides which lookalike queue is picked; the first match wins.
			foreach (var q in names)
				if (LooksLikeReceipt(q))
				{ result.Kind = Ready; result.Queue = q; result.Model = ModelOf(devices, q); return result; }
			if (devices != null)
				foreach (var d in devices)
					if (d != null && d.CanCreateQueue && (d.Role == "receipt_printer" || d.Role == "label_printer"))
					{ result.Kind = Installable; result.Model = (d.Model ?? "").Trim(); return result; }
			return result;
		}

		// True when a printer has newly become available or changed; safe to
		// call again in any state.
		public static bool Arrived(State before, State after)
		{
			if (after == null || after.IsNone) return false;
			if (before == null || before.IsNone) return true;
			// Any change of kind, queue or model counts as a new arrival, so a swap of printer
			// fires again.
			return before.Kind != after.Kind || before.Queue != after.Queue || before.Model != after.Model;
		}

		// Ask about a printer on the first run only, unless the shop opted out
		// or one is already ready.
		public static bool AskAtStart(bool firstRun, bool optedOut, State state)
		{
			return firstRun && !optedOut && (state == null || !state.IsReady);
		}

		// Whether a print error message means there is no printer to print on.
		public static bool IsNoPrinter(string message, string noPrinterText)
		{
			var text = (message ?? "").Trim();
			if (text.Length == 0) return false;
			// The caller's own no-printer text is matched first and case-sensitively; the fixed
			// phrases below follow.
			if (!string.IsNullOrEmpty(noPrinterText) && text.IndexOf(noPrinterText.Trim(), StringComparison.Ordinal) >= 0)
				return true;
			if (text.IndexOf("OpenPrinter failed (1801)", StringComparison.Ordinal) >= 0) return true;
			if (text.IndexOf("No printers are installed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
			// Both phrases must appear together for this message to mean no printer.
			if (text.IndexOf("Settings to access printer", StringComparison.OrdinalIgnoreCase) >= 0
				&& text.IndexOf("not valid", StringComparison.OrdinalIgnoreCase) >= 0) return true;
			return false;
		}

		static bool Contains(List<string> queues, string name)
		{
			foreach (var q in queues)
				if (string.Equals(q, name, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		static string ModelOf(IList<Device> devices, string queue)
		{
			if (devices != null)
				foreach (var d in devices)
					if (d != null && !string.IsNullOrWhiteSpace(d.Queue)
						&& string.Equals(d.Queue.Trim(), queue, StringComparison.OrdinalIgnoreCase))
						return (d.Model ?? "").Trim();
			return "";
		}
	}
}
