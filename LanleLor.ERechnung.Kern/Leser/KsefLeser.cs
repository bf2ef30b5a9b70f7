/*
 * Reads a KSeF FA invoice XML document into the format-neutral Rechnung model. Lies binds the
 * prefix f to the root element's namespace, so every lookup follows whichever schema the document
 * declares. It then hands an XmlZugriff and a new Rechnung to a Zustand, whose Alles walks the
 * header, annotations, parties, tax totals, lines, settlement, payment, terms, order, footer and
 * attachment in a fixed order. Zustand keeps a little state between those steps: the exemption
 * reason and margin flag from the annotations, the factor's name from the third parties, and the
 * lines marked as the state before correction. Source fields that have no slot in the model mostly
 * become Hinweise through H.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Leser;

/// <summary>
/// Liest eine KSeF-FA-Rechnung (Schemata FA(2) und FA(3), Polen) in das
/// formatfreie Rechnungsmodell. KSeF ist das polnische E-Rechnungssystem;
/// die Rechnung wird als strukturiertes XML übertragen.
/// </summary>
public static class KsefLeser
{
	/// <summary>
	/// Liest eine KSeF-Rechnung. Das Dokument muss ein Element „Faktura" mit
	/// einem der Namensräume der KSeF-Schemata FA(2)/FA(3) enthalten.
	/// </summary>
	/// <param name="dok">Das XML-Dokument.</param>
	/// <returns>Die Rechnung.</returns>
	/// <exception cref="ArgumentNullException">
	/// Falls das Dokument leer ist.
	/// </exception>
	public static Rechnung Lies(XDocument dok)
	{
		// Only a null document throws here; a document without a root gets the fallback namespace
		// on the next line instead of an exception.
		ArgumentNullException.ThrowIfNull(dok);
		// The namespace is taken from the root rather than fixed, so FA(2) and FA(3) documents
		// both resolve the f: paths without any switch on the schema version.
		string ns = dok.Root?.Name.NamespaceName ?? "";
		XmlZugriff xml = new(dok, new Dictionary<string, string> { ["f"] = ns });
		Rechnung r = new();
		Zustand z = new(xml, r);
		// All reading happens inside Alles. The not-evaluated remainder and the accessor's
		// messages are collected only after it returns, so they cover every lookup made during the
		// walk.
		z.Alles();
		r.NichtAusgewertet = xml.NichtGelesen();
		r.LeserHinweise.AddRange(xml.Meldungen);
		return r;
	}

	/// <summary>
	/// Zulässige Abweichung beim Neurechnen der Beträge.
	/// </summary>
	const decimal Toleranz = 0.01m;

	/// <summary>
	/// Zeile mit Postleitzahl und Ort: polnisch (XX-XXX) oder vier bis sechs
	/// Ziffern, wahlweise mit vorangestelltem Länderkürzel.
	/// </summary>
	static readonly Regex PlzOrtZeile = new(@"^(?:[A-Z]{1,2}[- ])?(?<plz>\d{2}-\d{3}|\d{4,6})\s+(?<ort>\p{L}[^\d]*)$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// „ul. Straße 25/3, 00-950 Warszawa": Straße, Komma, Postleitzahl, Ort.
	/// </summary>
	static readonly Regex StrasseKommaPlzOrt = new(@"^(?<str>.+?),\s*(?:[A-Z]{1,2}[- ])?(?<plz>\d{2}-\d{3}|\d{4,6})\s+(?<ort>\p{L}[^\d]*)$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	/// <summary>
	/// Der Lesevorgang mit seinem Zwischenstand (Befreiungsgrund, Margenbesteuerung, Faktor, Positionen vor der Korrektur).
	/// </summary>
	/// <param name="xml">XML-Zugriff mit Schemakenntnis.</param>
	/// <param name="r">Ziel-Rechnung.</param>
	sealed class Zustand(XmlZugriff xml, Rechnung r)
	{
		/// <summary>
		/// Exemption reason built in Vermerke from P_19A, P_19B and P_19C. Steuern uses it as the
		/// reason for the P_13_7 tax line, so Vermerke must run before Steuern, as it does in
		/// Alles.
		/// </summary>
		string? _befreiung;
		/// <summary>
		/// Set in Vermerke when PMarzy is flagged. Position then gives category E to lines that
		/// carry neither a recognised P_12 code nor a P_12_XII rate.
		/// </summary>
		bool _marge;
		/// <summary>
		/// Name of the first role-1 third party, which became the payee. Zahlung labels the
		/// factor's bank accounts with it, so the Podmiot3 pass must come before the payment
		/// section.
		/// </summary>
		string? _faktor;
		/// <summary>
		/// Lines flagged StanPrzed. Any entry here stops Positionen from setting the line total,
		/// and DodatkowyOpis prefers lines that are not in this list.
		/// </summary>
		readonly List<Position> _vorZustand = [];

		/// <summary>
		/// Liest die gesamte Rechnung.
		/// </summary>
		public void Alles()
		{
			XElement wurzel = xml.Wurzel;

			// Kopf.
			Kopf(xml.Element(wurzel, "f:Naglowek"));

			// Rechnung.
			XElement fa = xml.Element(wurzel, "f:Fa");
			// Rechnungsart and Vermerke run before the parties and totals, because Vermerke fills
			// _befreiung and _marge, which Steuern and Position read later.
			Rechnungsart(fa);
			Vermerke(xml.Element(fa, "f:Adnotacje"));

			// Beteiligte.
			Verkaeufer(xml.Element(wurzel, "f:Podmiot1"));
			Kaeufer(xml.Element(wurzel, "f:Podmiot2"));
			// Each Podmiot3 goes through WeitererBeteiligter in document order, so the first
			// role-1 and the first role-2 entry take the payee and delivery slots, and later ones
			// become notes.
			foreach (XElement p in xml.Elemente(wurzel, "f:Podmiot3").ToList())
			{
				WeitererBeteiligter(p);
			}
			Bevollmaechtigter(xml.Element(wurzel, "f:PodmiotUpowazniony"));

			// Nachweise, Positionen, weitere Angaben, Abrechnung.
			Kopfdaten(fa);
			// Steuern must precede Positionen: it sets Summen.Netto, which gates the line total,
			// and its tax lines are the fallback source of category and rate for lines without
			// one.
			List<Steuerzeile> steuerzeilen = Steuern(fa);
			Positionen(fa, steuerzeilen);
			// DodatkowyOpis attaches descriptions to lines by their number, so it needs the
			// positions already in r.Positionen.
			DodatkowyOpis(fa);
			// Abrechnung also reads Platnosc through Zahlung, which uses _faktor from the Podmiot3
			// pass above.
			Abrechnung(fa);
			Transaktion(xml.Element(fa, "f:WarunkiTransakcji"));
			Bestellung(xml.Element(fa, "f:Zamowienie"));
			// Stopka adds register data to r.Verkaeufer and therefore comes after Verkaeufer has
			// assigned the seller.
			Stopka(xml.Element(wurzel, "f:Stopka"));
			Anlage(xml.Element(wurzel, "f:Zalacznik"));

			// Elektronische Signatur.
			foreach (XElement s in wurzel.Elements().Where(e => e.Name.LocalName == "Signature"))
			{
				// Signature elements are selected by local name only, so any namespace matches,
				// and they are handed to Markiere whole instead of being read field by field.
				xml.Markiere(s, true);
			}
		}

		/// <summary>
		/// Liest den Kopf (Naglowek) und bestimmt die Schemavariante.
		/// </summary>
		void Kopf(XElement? n)
		{
			string? system = xml.Element(n, "f:KodFormularza")?.Attribute("kodSystemowy")?.Value;
			// The variant comes from WariantFormularza; failing that, from the first parenthesised
			// digits of kodSystemowy, e.g. "ABC (3)" gives 3. When the pattern does not match,
			// there are no digits and Leer turns the result into null.
			string? variante = xml.Text(n, "f:WariantFormularza") ??
				Leer(Regex.Match(system ?? "", @"\((\d+)\)").Groups[1].Value);
			// Without any variant the specification is just "KSeF"; with variant 3 it becomes
			// "KSeF FA(3)".
			r.Spezifikation = variante == null ? "KSeF" : $"KSeF FA({variante})";
			// The creation timestamp and the system info are queried through xml but not kept in
			// the model.
			xml.Text(n, "f:DataWytworzeniaFa");
			xml.Text(n, "f:SystemInfo");
		}

		/// <summary>
		/// Übernimmt die Rechnungsart (RodzajFaktury).
		/// </summary>
		void Rechnungsart(XElement fa)
		{
			// KsefCodes.Art maps RodzajFaktury to the model's type code plus an optional note; H
			// drops the note when it is null or blank.
			KsefCodes.Rechnungsart art = KsefCodes.Art(xml.Text(fa, "f:RodzajFaktury"));
			r.ArtCode = art.ArtCode;
			H(art.Hinweis, "Rechnungsart");
		}

		/// <summary>
		/// Liest Währung, Datum, Nummer, Leistungszeitraum, Korrektur- und Vorauszahlungsangaben.
		/// </summary>
		void Kopfdaten(XElement fa)
		{
			// Without KodWaluty the currency defaults to PLN. Steuern compares this value with PLN
			// to decide whether tax in złoty is reported separately.
			r.Waehrung = xml.Text(fa, "f:KodWaluty") ?? "PLN";
			// Datum parses only the first ten characters as yyyy-MM-dd and records a reader note
			// otherwise, so an unreadable P_1 leaves Datum null instead of throwing.
			r.Datum = Datum(xml.Text(fa, "f:P_1"));
			r.Nummer = xml.Text(fa, "f:P_2");

			H(xml.Text(fa, "f:P_1M"), "Ausstellungsort");

			// Several WZ delivery note numbers are joined with commas into one Lieferavis; with
			// none, Lieferavis is left untouched.
			List<string> wz = xml.Texte(fa, "f:WZ");
			if (wz.Count > 0)
			{
				r.Lieferavis = string.Join(", ", wz);
			}
			r.Lieferdatum = Datum(xml.Text(fa, "f:P_6"));

			// The period dates are read from OkresFa. The element may be absent, and okres is then
			// passed on as null, like the other optional parent elements in this file.
			XElement? okres = xml.Element(fa, "f:OkresFa");
			r.ZeitraumVon = Datum(xml.Text(okres, "f:P_6_Od"));
			r.ZeitraumBis = Datum(xml.Text(okres, "f:P_6_Do"));

			// Korrektur.
			H(xml.Text(fa, "f:PrzyczynaKorekty"), "Grund der Korrektur");
			string? typKorrektur = xml.Text(fa, "f:TypKorekty");
			// TypKorekty is translated only when present, so KsefCodes.TypKorrektur is never
			// called with null.
			if (typKorrektur != null)
			{
				H(KsefCodes.TypKorrektur(typKorrektur), "Wirkung der Korrektur");
			}
			// Each corrected-invoice block adds a predecessor only when it has an ordinary number.
			// A KSeF number becomes a note, and NrKSeFN equal to 1 adds the sentence about an
			// invoice issued outside KSeF.
			foreach (XElement k in xml.Elemente(fa, "f:DaneFaKorygowanej").ToList())
			{
				string? nr = xml.Text(k, "f:NrFaKorygowanej");
				DateOnly? dat = Datum(xml.Text(k, "f:DataWystFaKorygowanej"));
				string? ksef = xml.Text(k, "f:NrKSeFFaKorygowanej");
				bool ohneKsef = xml.Text(k, "f:NrKSeFN") == "1";
				xml.Text(k, "f:NrKSeF");
				if (nr != null)
				{
					r.Vorgaengerrechnungen.Add(new(nr, dat));
				}
				if (ksef != null)
				{
					// Example: KSeF number K with ordinary number 7 gives "K (Rechnung 7)";
					// without an ordinary number the note is just "K".
					H(ksef + (nr == null ? "" : $" (Rechnung {nr})"), "KSeF-Nummer der korrigierten Rechnung");
				}
				if (ohneKsef)
				{
					H("Die korrigierte Rechnung" + (nr == null ? "" : $" {nr}") + " wurde außerhalb von KSeF ausgestellt.",
						"Korrigierte Rechnung");
				}
			}
			H(xml.Text(fa, "f:OkresFaKorygowanej"), "Zeitraum der korrigierten Rechnung");
			H(xml.Text(fa, "f:NrFaKorygowany"), "Richtige Nummer der korrigierten Rechnung");
			// P_15ZK and KursWalutyZK describe values before the correction. They only become
			// notes and do not touch Summen.
			decimal? brutto = xml.Dezimal(fa, "f:P_15ZK");
			if (brutto != null)
			{
				H($"Gesamtbetrag vor der Korrektur: {B(brutto.Value)}", "Korrektur");
			}
			decimal? kurs = xml.Dezimal(fa, "f:KursWalutyZK");
			if (kurs != null)
			{
				H($"Wechselkurs vor der Korrektur: {Format.Menge(kurs.Value)}", "Korrektur");
			}
			XElement? v1k = xml.Element(fa, "f:Podmiot1K");
			if (v1k != null)
			{
				// The seller before correction is read with its own PrefiksPodatnika, like
				// Podmiot1, and is then flattened into one line by ParteiKurz.
				H(ParteiKurz(Partei(v1k, xml.Text(v1k, "f:PrefiksPodatnika"))), "Verkäufer vor der Korrektur");
			}
			// Each buyer before correction gives one note; IDNabywcy is queried but not shown.
			foreach (XElement p in xml.Elemente(fa, "f:Podmiot2K").ToList())
			{
				Partei part = Partei(p, null);
				xml.Text(p, "f:IDNabywcy");
				H(ParteiKurz(part), "Käufer vor der Korrektur");
			}
			foreach (XElement az in xml.Elemente(fa, "f:FakturaZaliczkowa").ToList())
			{
				// The ordinary advance-invoice number is preferred over the KSeF number. Whichever
				// is found is added as a predecessor without a date.
				string? nr = xml.Text(az, "f:NrFaZaliczkowej") ?? xml.Text(az, "f:NrKSeFFaZaliczkowej");
				// The remark about an advance invoice outside KSeF appears only when no number of
				// either kind was found.
				if (xml.Text(az, "f:NrKSeFZN") == "1" && nr == null)
				{
					H("Die Vorauszahlungsrechnung wurde außerhalb von KSeF ausgestellt.", "Vorauszahlung");
				}
				if (nr != null)
				{
					r.Vorgaengerrechnungen.Add(new(nr, null));
				}
			}
			// Each partial advance becomes one comma-joined line of date, amount and rate;
			// Verbinde leaves out the parts that are missing.
			List<string?> abschlaege = [];
			foreach (XElement z in xml.Elemente(fa, "f:ZaliczkaCzesciowa").ToList())
			{
				DateOnly? datum = Datum(xml.Text(z, "f:P_6Z"));
				decimal? betrag = xml.Dezimal(z, "f:P_15Z");
				decimal? zKurs = xml.Dezimal(z, "f:KursWalutyZW");
				abschlaege.Add(Verbinde(", ",
					datum == null ? null : "Zahlung vom " + Format.Datum(datum.Value),
					betrag == null ? null : B(betrag.Value),
					zKurs == null ? null : "Kurs " + Format.Menge(zKurs.Value)));
			}
			if (abschlaege.Count > 0)
			{
				H(string.Join("\n", abschlaege), "Erhaltene Teilzahlungen (Vorauszahlungen)");
			}
			// KursWalutyZ is reported only as a note and is not used to convert any amount.
			decimal? umrechnung = xml.Dezimal(fa, "f:KursWalutyZ");
			if (umrechnung != null)
			{
				H($"{Format.Menge(umrechnung.Value)} (zur Umrechnung der Steuer in Złoty)", "Wechselkurs");
			}
			// This flag and the two below count only when their text is exactly 1; any other
			// value, or absence, adds nothing.
			if (xml.Text(fa, "f:FP") == "1")
			{
				H("Rechnung nach Art. 109 Abs. 3d UStG-PL (Kennzeichen FP)", "Hinweis");
			}
			if (xml.Text(fa, "f:TP") == "1")
			{
				H("Zwischen Käufer und Verkäufer bestehen Verbindungen im Sinne der polnischen Verordnung zu den Steuererklärungen (Kennzeichen TP).",
					"Verbundene Unternehmen");
			}
			if (xml.Text(fa, "f:ZwrotAkcyzy") == "1")
			{
				H("Angabe für Landwirte, die die im Dieselkraftstoff enthaltene Verbrauchsteuer erstattet haben möchten.",
					"Verbrauchsteuererstattung");
			}
		}

		/// <summary>
		/// Liest die Vermerke (Adnotacje): Kassenmethode, Selbstfakturierung,
		/// Steuerschuldnerschaft, Befreiung, neue Beförderungsmittel, Margenbesteuerung.
		/// </summary>
		/// <param name="a">Vermerke.</param>
		void Vermerke(XElement? a)
		{
			// Without Adnotacje neither _befreiung nor _marge is set, so the P_13_7 line gets its
			// default reason and lines never fall back to the margin category.
			if (a == null)
			{
				return;
			}
			// Each flag from P_16 to P_18A adds a fixed text from KsefCodes under the same topic.
			if (xml.Text(a, "f:P_16") == "1")
			{
				H(KsefCodes.KassenMethode, "Vermerk");
			}
			if (xml.Text(a, "f:P_17") == "1")
			{
				H(KsefCodes.Selbstfakturierung, "Vermerk");
			}
			if (xml.Text(a, "f:P_18") == "1")
			{
				H(KsefCodes.Steuerschuldumkehr, "Vermerk");
			}
			if (xml.Text(a, "f:P_18A") == "1")
			{
				H(KsefCodes.GeteilteZahlung,
					"Vermerk");
			}
			// Steuerbefreiung; P_19N: bewusst keine Steuerbefreiung.
			XElement? z = xml.Element(a, "f:Zwolnienie");
			xml.Text(z, "f:P_19N");
			if (xml.Text(z, "f:P_19") == "1")
			{
				List<string> grund = [];
				string? pl = xml.Text(z, "f:P_19A");
				if (pl != null)
				{
					grund.Add("Rechtsgrundlage (polnisches Recht): " + pl);
				}
				string? eu = xml.Text(z, "f:P_19B");
				if (eu != null)
				{
					grund.Add("Rechtsgrundlage (MwStSystRL): " + eu);
				}
				string? sonstig = xml.Text(z, "f:P_19C");
				if (sonstig != null)
				{
					grund.Add("Sonstige Rechtsgrundlage: " + sonstig);
				}
				// With several legal bases, e.g. P_19A and P_19B, _befreiung holds both texts
				// joined by "; ". With none it stays null, the note uses a generic text, and the
				// P_13_7 tax line later uses its own default.
				_befreiung = grund.Count > 0 ? string.Join("; ", grund) : null;
				H(_befreiung ?? "Steuerbefreite Lieferung oder Leistung", "Steuerbefreiung");
			}

			// Innergemeinschaftliche Lieferung neuer Beförderungsmittel.
			NeueFahrzeuge(xml.Element(a, "f:NoweSrodkiTransportu"));

			if (xml.Text(a, "f:P_23") == "1")
			{
				H(KsefCodes.Dreiecksgeschaeft,
					"Vermerk");
			}

			// Besondere Besteuerungsformen: Margenbesteuerung; P_PMarzyN: bewusst keine.
			XElement? marge = xml.Element(a, "f:PMarzy");
			xml.Text(marge, "f:P_PMarzyN");
			// P_PMarzy equal to 1 sets _marge even when no sub-type is given; the sub-type flags
			// only choose the note text.
			if (xml.Text(marge, "f:P_PMarzy") == "1")
			{
				_marge = true;
				List<string> art = [];
				if (xml.Text(marge, "f:P_PMarzy_2") == "1")
				{
					art.Add(KsefCodes.MargeReisen);
				}
				if (xml.Text(marge, "f:P_PMarzy_3_1") == "1")
				{
					art.Add(KsefCodes.MargeGebraucht);
				}
				if (xml.Text(marge, "f:P_PMarzy_3_2") == "1")
				{
					art.Add(KsefCodes.MargeKunst);
				}
				if (xml.Text(marge, "f:P_PMarzy_3_3") == "1")
				{
					art.Add(KsefCodes.MargeSammlung);
				}
				// Several sub-types are listed one per line; without any, the general margin text
				// is used.
				H(art.Count > 0 ? string.Join("\n", art) : KsefCodes.MargeAllgemein,
					"Margenbesteuerung");
			}
		}

		/// <summary>
		/// Liest die Angaben zu neuen Beförderungsmitteln als Hinweise.
		/// </summary>
		/// <param name="n">Neue Beförderungsmittel (Fahrzeuge).</param>
		void NeueFahrzeuge(XElement? n)
		{
			if (n == null)
			{
				return;
			}
			xml.Text(n, "f:P_22N");
			if (xml.Text(n, "f:P_22") == "1")
			{
				H(KsefCodes.NeueFahrzeuge, "Vermerk");
			}
			if (xml.Text(n, "f:P_42_5") == "1")
			{
				H(KsefCodes.NeueFahrzeugePflicht, "Vermerk");
			}
			(string, string)[] felder =
			[
				("f:P_NrWierszaNST", "Rechnungsposition"),
				("f:P_22A", "Zulassung zum Verkehr"),
				("f:P_22BMK", "Marke"),
				("f:P_22BMD", "Modell"),
				("f:P_22BK", "Farbe"),
				("f:P_22BNR", "Kennzeichen"),
				("f:P_22BRP", "Baujahr"),
				("f:P_22B", "Laufleistung"),
				("f:P_22B1", "Fahrzeug-Identifizierungsnummer (VIN)"),
				("f:P_22B2", "Karosserienummer"),
				("f:P_22B3", "Fahrgestellnummer"),
				("f:P_22B4", "Rahmennummer"),
				("f:P_22BT", "Typ"),
				("f:P_22C", "Betriebsstunden (Wasserfahrzeug)"),
				("f:P_22C1", "Rumpfnummer"),
				("f:P_22D", "Flugstunden (Luftfahrzeug)"),
				("f:P_22D1", "Werknummer (Luftfahrzeug)")
			];
			// One note per vehicle, built from the field table in its fixed order. Absent fields
			// are skipped, so a vehicle with none of them produces no note, because H ignores
			// blank text.
			foreach (XElement nst in xml.Elemente(n, "f:NowySrodekTransportu").ToList())
			{
				List<string> angaben = [];
				foreach ((string feld, string name) in felder)
				{
					string? wert = xml.Text(nst, feld);
					if (wert == null)
					{
						continue;
					}
					// Only the admission date is reformatted. If it does not parse, Datum records
					// a reader note and the raw text is kept.
					if (feld == "f:P_22A")
					{
						if (Datum(wert) is { } d)
						{
							wert = Format.Datum(d);
						}
					}
					angaben.Add($"{name}: {wert}");
				}
				H(string.Join("\n", angaben), "Neues Beförderungsmittel");
			}
		}

		/// <summary>
		/// Der Verkäufer Podmiot1.
		/// </summary>
		/// <param name="e">Verkäufer.</param>
		void Verkaeufer(XElement? e)
		{
			if (e == null)
			{
				return;
			}
			// The seller's PrefiksPodatnika replaces the default PL in front of the NIP; the other
			// parties pass null and get PL.
			string? prefiks = xml.Text(e, "f:PrefiksPodatnika");
			Partei p = Partei(e, prefiks);
			string? eori = xml.Text(e, "f:NrEORI");
			if (eori != null)
			{
				// For the seller, EORI and GLN become identifiers on the party, while the buyer
				// handles the same fields as notes.
				p.Kennungen.Add(new(eori, "EORI"));
			}
			XElement? adres = xml.Element(e, "f:Adres");
			if (adres != null)
			{
				string? gln = xml.Text(adres, "f:GLN");
				if (gln != null)
				{
					p.Kennungen.Add(new(gln, "0088"));
				}
			}
			r.Verkaeufer = p;

			string? status = xml.Text(e, "f:StatusInfoPodatnika");
			if (status != null)
			{
				H($"Der Verkäufer befindet sich {KsefCodes.StatusSteuerpflichtiger(status)}.",
					"Status des Steuerpflichtigen");
			}

			// Korrespondenzanschrift des Verkäufers.
			XElement? korrespondenz = xml.Element(e, "f:AdresKoresp");
			if (korrespondenz != null)
			{
				// The correspondence address is not stored as the party's address; it only becomes
				// a one-line note.
				H(AnschriftText(Anschrift(korrespondenz)), "Korrespondenzadresse des Verkäufers");
			}
		}

		/// <summary>
		/// Der Käufer Podmiot2.
		/// </summary>
		/// <param name="e">Käufer.</param>
		void Kaeufer(XElement? e)
		{
			if (e == null)
			{
				return;
			}
			Partei p = Partei(e, null);
			string? nr = xml.Text(e, "f:NrKlienta");
			if (nr != null)
			{
				// The customer number is inserted first, ahead of any identifiers Partei has
				// already added, such as the IDWew one.
				p.Kennungen.Insert(0, new(nr, "Kundennummer"));
			}
			r.Kaeufer = p;

			// Weitere Kennungen des Käufers als Hinweise.
			string? eori = xml.Text(e, "f:NrEORI");
			if (eori != null)
			{
				// The buyer's EORI, GLN and IDNabywcy are kept only as notes, not as identifiers
				// of the party.
				H(eori, "");
			}
			XElement? adres = xml.Element(e, "f:Adres");
			if (adres != null)
			{
				string? gln = xml.Text(adres, "f:GLN");
				if (gln != null)
				{
					H(gln, "");
				}
			}
			string? idnabywcy = xml.Text(e, "f:IDNabywcy");
			if (idnabywcy != null)
			{
				H(idnabywcy, "");
			}

			// Kennzeichen JST und GV.
			if (xml.Text(e, "f:JST") == "1")
			{
				H("Die Rechnung betrifft eine nachgeordnete Einheit einer Gebietskörperschaft (JST).",
					"Kennzeichen JST");
			}
			if (xml.Text(e, "f:GV") == "1")
			{
				H("Die Rechnung betrifft ein Mitglied einer Umsatzsteuergruppe (GV).", "Kennzeichen GV");
			}

			// Korrespondenzanschrift des Käufers.
			XElement? korrespondenz = xml.Element(e, "f:AdresKoresp");
			if (korrespondenz != null)
			{
				H(AnschriftText(Anschrift(korrespondenz)), "Korrespondenzadresse des Käufers");
			}
		}

		/// <summary>
		/// Weitere Beteiligte Podmiot3: Faktor als Zahlungsempfänger, Empfänger als
		/// Lieferung, alle übrigen als Hinweis.
		/// </summary>
		/// <param name="e">Beteiligter.</param>
		void WeitererBeteiligter(XElement e)
		{
			// Identification, identifiers and all side fields are read before the role decides
			// where the party ends up, so each field is queried whichever branch is taken.
			Partei p = Partei(e, null);
			string? eori = xml.Text(e, "f:NrEORI");
			if (eori != null)
			{
				p.Kennungen.Add(new(eori, "EORI"));
			}
			XElement? adres = xml.Element(e, "f:Adres");
			if (adres != null)
			{
				string? gln = xml.Text(adres, "f:GLN");
				if (gln != null)
				{
					p.Kennungen.Add(new(gln, "0088"));
				}
			}
			string? rolle = xml.Text(e, "f:Rola");
			bool rolleAnders = xml.Text(e, "f:RolaInna") == "1";
			string? beschreibung = xml.Text(e, "f:OpisRoli");
			decimal? anteil = xml.Dezimal(e, "f:Udzial");
			string? kundennr = xml.Text(e, "f:NrKlienta");
			xml.Text(e, "f:IDNabywcy");
			XElement? korrespondenz = xml.Element(e, "f:AdresKoresp");
			string? korrAnschrift = korrespondenz == null
				? null
				: AnschriftText(Anschrift(korrespondenz));

			switch (rolle)
			{
				// Role 1 fills the payee only while none is set and records the name for the
				// factor accounts; a second role-1 party falls through to the note path below.
				case "1" when r.Zahlungsempfaenger == null:
					r.Zahlungsempfaenger = p;
					_faktor = p.Name;
					return;
				// Role 2 turns the party into the delivery with name and address only, and without
				// a date; identifiers, contact and side fields are dropped. Transport later fills
				// only a missing address on it.
				case "2" when r.Lieferung == null:
					r.Lieferung = new Lieferung { Name = p.Name, Anschrift = p.Anschrift };
					return;
			}
			// For other roles the topic comes from KsefCodes.Rolle; without a role code the
			// description, or a generic label, is the topic.
			string name = rolle is null ? (beschreibung ?? "Weiterer Beteiligter")
				: KsefCodes.Rolle(rolle);
			string person = ParteiKurz(p);
			// The RolaInna form is used only when there is no role code and a description exists,
			// e.g. description X gives the topic "Weiterer Beteiligter: X".
			if (rolleAnders && beschreibung != null && rolle == null)
			{
				name = "Weiterer Beteiligter: " + beschreibung;
			}
			// Share, customer number and correspondence address are appended after the party's
			// one-line description, each only when present.
			string? zusatz = Verbinde(", ",
				anteil == null ? null : "Anteil " + Format.Prozent(anteil.Value),
				kundennr == null ? null : "Kundennummer " + kundennr,
				korrAnschrift == null ? null : "Korrespondenzadresse " + korrAnschrift);
			H(Verbinde(", ", person, zusatz), name);
		}

		/// <summary>
		/// Ein bevollmächtigter Beteiligter (PodmiotUpowazniony); der Steuervertreter wird übernommen.
		/// </summary>
		/// <param name="e">Vollmachtnehmer.</param>
		void Bevollmaechtigter(XElement? e)
		{
			if (e == null)
			{
				return;
			}
			Partei p = Partei(e, null);
			string? eori = xml.Text(e, "f:NrEORI");
			if (eori != null)
			{
				p.Kennungen.Add(new(eori, "EORI"));
			}
			string? rolle = xml.Text(e, "f:RolaPU");
			XElement? korrespondenz = xml.Element(e, "f:AdresKoresp");
			string? korrAnschrift = korrespondenz == null
				? null
				: AnschriftText(Anschrift(korrespondenz));
			// Role 3 fills the tax representative while it is unset; the correspondence address
			// then survives only as a note.
			if (rolle == "3" && r.Steuervertreter == null)
			{
				r.Steuervertreter = p;
				H(korrAnschrift, "");
				return;
			}
			// Any other role is flattened into a note whose topic names the role through
			// KsefCodes.RolleBevollmaechtigter.
			H(Verbinde(", ", ParteiKurz(p),
					korrAnschrift == null ? null : "Korrespondenzadresse " + korrAnschrift),
				"Bevollmächtigter Beteiligter (" + KsefCodes.RolleBevollmaechtigter(rolle) + ")");
		}

		/// <summary>
		/// Liest einen Beteiligten: Identifikation, Anschrift und Kontakt.
		/// </summary>
		/// <param name="e">Element des Beteiligten.</param>
		/// <param name="prefix">Präfix der Steuernummer.</param>
		/// <returns>Beteiligter.</returns>
		Partei Partei(XElement e, string? prefix)
		{
			// Builds name, tax numbers, address and contact; callers add their role-specific
			// identifiers afterwards. The name comes from DaneIdentyfikacyjne, which may be
			// absent.
			Partei p = new();
			XElement? id = xml.Element(e, "f:DaneIdentyfikacyjne");
			p.Name = xml.Text(id, "f:Nazwa");
			Identifikation(p, id, prefix);
			p.Anschrift = Anschrift(xml.Element(e, "f:Adres"));
			// All DaneKontaktowe blocks of the party are merged into a single contact.
			p.Kontakt = Kontakt(xml.Elemente(e, "f:DaneKontaktowe").ToList());
			return p;
		}

		/// <summary>
		/// Übernimmt Steuernummern und weitere Kennungen aus DaneIdentyfikacyjne.
		/// </summary>
		/// <param name="p">Beteiligter.</param>
		/// <param name="id">Identifikationsdaten.</param>
		/// <param name="prefix">Präfix.</param>
		void Identifikation(Partei p, XElement? id, string? prefix)
		{
			// Polnische NIP, ohne Präfix mit PL.
			string? nip = Rein(xml.Text(id, "f:NIP"));
			if (nip != null)
			{
				// Rein strips everything but letters and digits, so "123-456-78-90" without a
				// seller prefix becomes PL1234567890.
				p.UStIdNr = (prefix ?? "PL") + nip;
			}
			// USt-IdNr. eines anderen EU-Staats.
			string? euKennung = xml.Text(id, "f:KodUE");
			string? euNr = Rein(xml.Text(id, "f:NrVatUE"));
			// An EU VAT number overrides a NIP-based value when both exist. The country code is
			// prefixed only if the number does not already start with it, ignoring case: with
			// KodUE DE, "de123" stays "de123" and "123" becomes "DE123".
			if (euNr != null)
			{
				p.UStIdNr = euKennung != null && !euNr.StartsWith(euKennung, StringComparison.OrdinalIgnoreCase) ? euKennung + euNr : euNr;
			}
			// Sonstige Steuerkennung mit Land.
			string? nrID = xml.Text(id, "f:NrID");
			string? herkunft = xml.Text(id, "f:KodKraju");
			if (nrID != null)
			{
				// The other tax number keeps its raw form, with the country appended in
				// parentheses when KodKraju is given, e.g. "X1 (UA)".
				p.Steuernummer = herkunft == null ? nrID : nrID + " (" + herkunft + ")";
			}
			string? idw = xml.Text(id, "f:IDWew");
			if (idw != null)
			{
				p.Kennungen.Add(new(idw, "ID-Wew"));
			}
			// BrakID is queried but leaves no trace on the party.
			xml.Text(id, "f:BrakID");
		}

		/// <summary>
		/// Entfernt alle Zeichen außer Buchstaben und Ziffern.
		/// </summary>
		/// <param name="s">Text.</param>
		/// <returns>Bereinigter Text oder null.</returns>
		static string? Rein(string? s) => s == null ? null : Leer(new string(s.Where(char.IsLetterOrDigit).ToArray()));

		/// <summary>
		/// Liest eine Anschrift aus Land und bis zu zwei Adresszeilen; Postleitzahl
		/// und Ort werden nach Möglichkeit herausgelöst.
		/// </summary>
		/// <param name="a">Adresselement.</param>
		/// <returns>Anschrift oder null.</returns>
		Anschrift? Anschrift(XElement? a)
		{
			if (a == null)
			{
				return null;
			}
			string? land = xml.Text(a, "f:KodKraju");
			string? zeile1 = xml.Text(a, "f:AdresL1");
			string? zeile2 = xml.Text(a, "f:AdresL2");

			Anschrift anschrift = new() { Land = land, Zeile1 = zeile1, Zeile2 = zeile2 };
			// The second line is checked first: if it is a pure postcode-and-town line, it moves
			// into Plz and Ort and is cleared from Zeile2.
			if (zeile2 is not null)
			{
				Match m = PlzOrtZeile.Match(zeile2);
				if (m is { Success: true })
				{
					anschrift.Plz = m.Groups["plz"].Value;
					anschrift.Ort = m.Groups["ort"].Value.Trim();
					anschrift.Zeile2 = null;
				}
			}
			// Straße, Postleitzahl und Ort in einer Zeile, durch Komma getrennt.
			if (zeile2 == null && zeile1 != null)
			{
				// The comma form of the first line is tried only when the source had no second
				// line. A second line that failed PlzOrtZeile leaves the first line unsplit,
				// because the check uses the raw zeile2, not the cleared field.
				Match m = StrasseKommaPlzOrt.Match(zeile1);
				if (m is { Success: true })
				{
					anschrift.Zeile1 = m.Groups["str"].Value.Trim();
					anschrift.Plz = m.Groups["plz"].Value;
					anschrift.Ort = m.Groups["ort"].Value.Trim();
				}
			}
			// Whether the address counts as empty is left to IstLeer; an empty one is returned as
			// null.
			return anschrift.IstLeer ? null : anschrift;
		}

		/// <summary>
		/// Kontaktdaten des Beteiligten (DaneKontaktowe).
		/// </summary>
		/// <param name="kontakte">Kontakte.</param>
		/// <returns>Kontakt oder null.</returns>
		Kontakt? Kontakt(List<XElement> kontakte)
		{
			List<string> telefone = [];
			List<string> mails = [];
			// Emails and phones from every block, including the PU variants, are collected in
			// document order and joined with commas.
			foreach (XElement k in kontakte)
			{
				mails.AddRange(xml.Texte(k, "f:Email"));
				mails.AddRange(xml.Texte(k, "f:EmailPU"));
				telefone.AddRange(xml.Texte(k, "f:Telefon"));
				telefone.AddRange(xml.Texte(k, "f:TelefonPU"));
			}
			Kontakt kontakt = new()
			{
				Telefon = telefone.Count > 0 ? string.Join(", ", telefone) : null,
				Email = mails.Count > 0 ? string.Join(", ", mails) : null
			};
			return kontakt.IstLeer ? null : kontakt;
		}

		/// <summary>
		/// Kurzbeschreibung eines Beteiligten in einer Zeile.
		/// </summary>
		/// <param name="p">Beteiligter.</param>
		/// <returns>Text.</returns>
		string ParteiKurz(Partei p)
		{
			Anschrift? a = p.Anschrift;
			// Postcode and town are joined with a space first, so they form one comma-separated
			// segment; the country code goes through Codes.Land.
			string? ort = a == null ? null : Verbinde(" ", a.Plz, a.Ort);
			// Example: name A, street S, postcode 00-950, town W and VAT number PL1 give "A, S,
			// 00-950 W, <country>, USt-IdNr. PL1". A party without any data gives a blank text
			// instead of null, which H later skips.
			return Verbinde(", ", p.Name, a?.Zeile1, a?.Zeile2, ort,
				a?.Land == null ? null : Codes.Land(a.Land),
				p.UStIdNr == null ? null : "USt-IdNr. " + p.UStIdNr,
				p.Steuernummer == null ? null : "Steuernummer " + p.Steuernummer,
				p.Kontakt?.Telefon == null ? null : "Tel. " + p.Kontakt.Telefon,
				p.Kontakt?.Email) ?? "";
		}

		/// <summary>
		/// Anschrift in einer Zeile.
		/// </summary>
		/// <param name="adresse">Anschrift.</param>
		/// <returns>Text oder null.</returns>
		static string? AnschriftText(Anschrift? adresse)
		{
			if (adresse == null)
			{
				return null;
			}
			// Same layout as the address part of ParteiKurz; null when no part is present.
			return Verbinde(", ", adresse.Zeile1, adresse.Zeile2, Verbinde(" ", adresse.Plz, adresse.Ort),
				adresse.Land == null ? null : Codes.Land(adresse.Land));
		}

		/// <summary>
		/// Bildet die Steuerzeilen aus den Summenfeldern P_13_x/P_14_x und setzt Netto- und Steuersumme.
		/// </summary>
		/// <param name="fa">Fa.</param>
		/// <returns>Steuerzeilen.</returns>
		List<Steuerzeile> Steuern(XElement fa)
		{
			List<Steuerzeile> zeilen = [];
			// Each entry names the base field, the tax field, the category, the accepted rates and
			// a fixed reason; entries without a tax field name read no tax. For category S the
			// rates are tried in list order, so with base 0.50 and tax 0.11, 23 % gives 0.12,
			// which is within tolerance, and wins before 22 % is tried.
			Quelle[] quellen =
			[
				new("f:P_13_1", "f:P_14_1", "S", [23m, 22m], null, true),
				new("f:P_13_2", "f:P_14_2", "S", [8m, 7m], null, true),
				new("f:P_13_3", "f:P_14_3", "S", [5m], null, true),
				new("f:P_13_4", "f:P_14_4", "S", [4m, 3m], "Pauschale für Personenbeförderung im Taxi (ryczałt dla taksówek)", true),
				new("f:P_13_5", "f:P_14_5", "S", [], "Besonderes Verfahren nach Kapitel 6a Abschnitt XII UStG-PL (Umsatzsteuer des Bestimmungslands, OSS)", true),
				new("f:P_13_6_1", "", "Z", [0m], "0 % im Inland (ohne innergemeinschaftliche Lieferung und Ausfuhr)", false),
				new("f:P_13_6_2", "", "K", [0m], "innergemeinschaftliche Lieferung von Waren (WDT)", false),
				new("f:P_13_6_3", "", "G", [0m], "Ausfuhr von Waren", false),
				new("f:P_13_7", "", "E", [], null, false),
				new("f:P_13_8", "", "O", [], "Lieferungen und Leistungen außerhalb Polens, nicht steuerbar (np)", false),
				new("f:P_13_9", "", "O", [], "Dienstleistungen nach Art. 100 Abs. 1 Nr. 4 UStG-PL, im Inland nicht steuerbar (np)", false),
				new("f:P_13_10", "", "AE", [], "Steuerschuldner ist der Käufer (odwrotne obciążenie)", false),
				new("f:P_13_11", "", "E", [], KsefCodes.MargeAllgemein, false),
			];

			// The three sums stay null until a field is seen, so an invoice without any P_13 field
			// leaves Netto null rather than zero.
			decimal? netto = null, steuer = null, steuerPln = null;
			foreach (Quelle q in quellen)
			{
				decimal? basis = xml.Dezimal(fa, q.P13);
				decimal? betrag = q.P14.Length > 0 ? xml.Dezimal(fa, q.P14) : null;
				// The tax in złoty is read from the tax field name with W appended, e.g. P_14_1W.
				decimal? inPln = q.P14.Length > 0 ? xml.Dezimal(fa, q.P14 + "W") : null;
				if (basis != null)
				{
					// Bases and taxes are summed before the skip checks below, so the totals also
					// include zero entries and taxes that have no base.
					netto = (netto ?? 0) + basis.Value;
				}
				if (betrag != null)
				{
					steuer = (steuer ?? 0) + betrag.Value;
				}
				if (inPln != null)
				{
					steuerPln = (steuerPln ?? 0) + inPln.Value;
				}
				if (basis == null)
				{
					continue;
				}
				if (basis == 0 && (betrag ?? 0) == 0)
				{
					// Bemessungsgrundlage und Steuer null: keine Zeile
					continue;
				}
				Steuerzeile z = new()
				{
					Kategorie = q.Kategorie,
					Basis = basis.Value,
					Betrag = betrag ?? 0,
					Befreiungsgrund = q.Grund
				};
				// Category S derives its rate; other kinds take their only listed rate, e.g. 0 for
				// the P_13_6_x kinds, while kinds with no listed rate, such as E, O and AE, leave
				// Satz unset.
				if (q.Kategorie == "S")
				{
					z.Satz = SatzAbleiten(fa, q, basis.Value, betrag ?? 0);
				}
				else if (q.Saetze.Length != 0)
				{
					z.Satz = q.Saetze[0];
				}
				// The exempt line P_13_7 gets the reason collected in Vermerke instead of the
				// table's null reason, or the default when Vermerke found none.
				if (q.P13 == "f:P_13_7")
				{
					z.Befreiungsgrund = _befreiung ?? "steuerfrei (zw)";
				}
				zeilen.Add(z);
			}

			r.Steuern.AddRange(zeilen);
			r.Summen.Netto = netto;
			// Steuer becomes zero rather than null when bases exist but no tax field, e.g. an
			// invoice with only an export base.
			r.Summen.Steuer = steuer ?? (netto == null ? null : 0m);
			// Tax in złoty is reported separately only on invoices in another currency; on a PLN
			// invoice the W fields are summed but not stored.
			if (steuerPln != null && !string.Equals(r.Waehrung, "PLN", StringComparison.OrdinalIgnoreCase))
			{
				r.SteuerWaehrung = "PLN";
				r.Summen.SteuerInSteuerwaehrung = steuerPln;
			}
			return zeilen;
		}

		/// <summary>
		/// Bestimmt den Steuersatz einer Steuerzeile aus den Positionen oder aus den Beträgen.
		/// </summary>
		/// <param name="fa">Fa.</param>
		/// <param name="q">Steuerzeilenquelle.</param>
		/// <param name="basis">Bemessungsgrundlage.</param>
		/// <param name="betrag">Steuerbetrag.</param>
		/// <returns>Steuersatz.</returns>
		decimal? SatzAbleiten(XElement fa, Quelle q, decimal basis, decimal betrag)
		{
			if (q.P13 == "f:P_13_5") // OSS: der Satz der Positionen, nur wenn eindeutig
			{
				// OSS rates come from P_12_XII across all lines; as soon as two different rates
				// occur, the OSS tax line gets no rate.
				List<decimal> saetze = xml.Elemente(fa, "f:FaWiersz")
					.Select(w => xml.Dezimal(w, "f:P_12_XII"))
					.Where(s => s != null)
					.Select(s => s!.Value).Distinct().ToList();
				return saetze.Count == 1 ? saetze[0] : null;
			}
			// Otherwise the P_12 codes of all lines are classified by KsefCodes and kept only if
			// they are category S with a rate listed for this source, so lines at 23 and at 8 each
			// count only towards their own P_13 field.
			List<decimal> aus =
				xml.Elemente(fa, "f:FaWiersz")
				.Select(w => KsefCodes.Satz(xml.Text(w, "f:P_12")))
			.Where(s => s is { Kategorie: "S", Satz: { } v } && q.Saetze.Contains(v)).Select(s => s!.Satz!.Value)
				.Distinct()
				.ToList();
			// A single distinct rate among the lines wins; none or several fall through to the
			// amount check.
			if (aus.Count == 1)
			{
				return aus[0];
			}
			// Sonst aus den Beträgen: der erste passende zulässige Satz.
			foreach (decimal s in q.Saetze)
			{
				// Example for P_13_2: base 100.00 and tax 8.00 return 8, since 8 % gives 8.00; tax
				// 7.50 matches neither 8.00 nor 7.00, so the rate stays null.
				decimal soll = Math.Round(basis * s / 100m, 2, MidpointRounding.AwayFromZero);
				if (Math.Abs(soll - betrag) <= Toleranz)
				{
					return s;
				}
			}
			return null;
		}

		/// <summary>
		/// Liest die Positionen (FaWiersz) und setzt die Positionssumme, wenn sie stimmig ist.
		/// </summary>
		/// <param name="fa">Fa.</param>
		/// <param name="steuerzeilen">Steuerzeilen.</param>
		void Positionen(XElement fa, List<Steuerzeile> steuerzeilen)
		{
			List<XElement> zeilen = xml.Elemente(fa, "f:FaWiersz").ToList();
			bool nettoFehlt = false;
			bool betragFehlt = false;

			foreach (XElement w in zeilen)
			{
				(Position p, bool brutto, bool hatBetrag) = Position(w, steuerzeilen);
				// A single line whose amount is only in P_11A, or that has no amount at all,
				// blocks the line total for the whole invoice.
				nettoFehlt |= brutto;
				betragFehlt |= !hatBetrag;
				r.Positionen.Add(p);
			}

			// Summen.Positionen is set only when there are lines, Steuern found a net total, every
			// line has P_11 and none is a line before correction.
			if (r.Positionen.Count > 0 && r.Summen.Netto is { } n)
			{
				if (!nettoFehlt && !betragFehlt && _vorZustand.Count == 0)
				{
					decimal summe = r.Positionen.Sum(p => p.Betrag);
					string? art = xml.Text(fa, "f:RodzajFaktury");
					// Types VAT and UPR accept the line sum without comparison; other types need
					// it within 0.01 of Netto, e.g. lines summing to 99.99 against Netto 100.00
					// pass, 99.98 does not.
					if (art is "VAT" or "UPR" || Math.Abs(summe - n) <= Toleranz)
					{
						r.Summen.Positionen = summe;
					}
				}
			}
		}

		/// <summary>
		/// Liest eine Position (FaWiersz).
		/// </summary>
		/// <param name="e">FaWiersz.</param>
		/// <param name="steuerzeilen">Steuerzeilen.</param>
		/// <returns>Position, ob der Betrag brutto ist und ob ein Betrag vorhanden ist.</returns>
		(Position p, bool bruttoGrundlage, bool hatBetrag) Position(XElement e, List<Steuerzeile> steuerzeilen)
		{
			// Id holds NrWierszaFa, which DodatkowyOpis later compares with NrWiersza to attach
			// descriptions.
			Position p = new()
			{
				Id = xml.Text(e, "f:NrWierszaFa") ?? "",
				Bezeichnung = xml.Text(e, "f:P_7"),
				ArtikelnrVerkaeufer = xml.Text(e, "f:Indeks")
			};
			xml.Text(e, "f:UU_ID");
			// The line's own delivery date is kept only when it parses; otherwise Datum records a
			// reader note and nothing is added.
			if (xml.Text(e, "f:P_6A") is { } text && Datum(text) is { } lieferdatum)
			{
				p.Zusatzangaben.Add(new("Lieferdatum", Format.Datum(lieferdatum)));
			}
			string? gtin = xml.Text(e, "f:GTIN");
			if (gtin != null)
			{
				p.Standardkennung = new(gtin, "0160");
			}
			// Each classification present becomes its own entry, typed with the scheme name of its
			// field.
			foreach ((string feld, string typ) in new[] { ("f:PKWiU", "PKWiU"), ("f:CN", "CN"), ("f:PKOB", "PKOB") })
			{
				string? wert = xml.Text(e, feld);
				if (wert != null)
				{
					p.Klassifizierungen.Add(new(wert, typ));
				}
			}
			string? gtu = xml.Text(e, "f:GTU");
			if (gtu != null)
			{
				p.Zusatzangaben.Add(new("Warengruppe", KsefCodes.Gtu(gtu)));
			}
			string? procedura = xml.Text(e, "f:Procedura");
			if (procedura != null)
			{
				p.Zusatzangaben.Add(new("Verfahren (Oznaczenie procedury)", procedura));
			}
			string? einheitRoh = xml.Text(e, "f:P_8A");
			p.Einheit = KsefCodes.Einheit(einheitRoh);
			decimal? menge = xml.Dezimal(e, "f:P_8B");
			decimal? netto = xml.Dezimal(e, "f:P_9A");
			decimal? brutto = xml.Dezimal(e, "f:P_9B");
			decimal? rabatt = xml.Dezimal(e, "f:P_10");
			decimal? positionsBrutto = xml.Dezimal(e, "f:P_11");
			decimal? positionsNetto = xml.Dezimal(e, "f:P_11A");
			decimal? steuerbetrag = xml.Dezimal(e, "f:P_11Vat");
			// Nur P_11A vorhanden → Positionsbetrag ist brutto.
			bool bruttoGrundlage = positionsBrutto == null && positionsNetto != null;

			p.Menge = menge ?? 0;
			// The amount takes P_11 when present, else P_11A; with neither it is 0 and the third
			// result reports false.
			p.Betrag = positionsBrutto ?? positionsNetto ?? 0;
			// The unit price likewise takes P_9A before P_9B, and is 0 when both are missing.
			p.Preis = netto ?? brutto ?? 0;
			// When only P_9B exists, the price is marked as gross; when both exist, P_9B is added
			// as a separate gross unit price.
			if (netto == null && brutto != null)
			{
				p.Zusatzangaben.Add(new("Einzelpreis", "Bruttopreis (einschließlich Steuer)"));
			}
			else if (brutto != null)
			{
				p.Zusatzangaben.Add(new("Bruttopreis je Einheit", Format.Preis(brutto.Value, r.Waehrung)));
			}
			// P_8B fehlt oft bei Leistungsrechnungen → Preis nur als Zusatzangabe.
			if (p.Menge == 0 && p.Preis != 0)
			{
				// With quantity 0 the price is moved into a note and reset, so quantity times
				// price stays 0: a price of 50 without P_8B leaves Preis 0 and a note showing 50.
				p.Zusatzangaben.Add(new("Einzelpreis", Format.Preis(p.Preis, r.Waehrung)));
				p.Preis = 0;
			}
			// If both P_11 and P_11A exist and differ by more than a cent, P_11A is shown as the
			// gross line amount; equal values add nothing.
			if (bruttoGrundlage)
			{
				p.Zusatzangaben.Add(new("Positionsbetrag", "Bruttobetrag (einschließlich Steuer)"));
			}
			else if (positionsNetto != null && positionsBrutto != null
				&& Math.Abs(positionsNetto.Value - positionsBrutto.Value) > Toleranz)
			{
				p.Zusatzangaben.Add(new("Bruttobetrag der Position", Format.Betrag(positionsNetto.Value, r.Waehrung)));
			}
			if (steuerbetrag != null)
			{
				p.Zusatzangaben.Add(new("Steuerbetrag der Position", Format.Betrag(steuerbetrag.Value, r.Waehrung)));
			}
			// A missing or zero P_10 is ignored. Rabatt runs only after quantity, price and amount
			// are final, because it checks the discount against them.
			if (rabatt != null && rabatt != 0)
			{
				Rabatt(p, rabatt.Value);
			}

			// Steuerkategorie der Position.
			KsefCodes.Steuersatz? satz = KsefCodes.Satz(xml.Text(e, "f:P_12"));
			string? satzRoh = xml.Text(e, "f:P_12");
			decimal? sondersatz = xml.Dezimal(e, "f:P_12_XII"); // Satz im OSS-Verfahren
			// Category order: a P_12 code that KsefCodes recognises, then an OSS rate, then the
			// margin flag, then the invoice's only tax line, and finally S with the raw code kept
			// as a note.
			if (satz != null)
			{
				p.SteuerKategorie = satz.Kategorie;
				p.SteuerSatz = satz.Satz;
				// Only codes starting with np, in any letter case, add KsefCodes' note for the
				// rate.
				if (satzRoh != null && satzRoh.StartsWith("np", StringComparison.OrdinalIgnoreCase))
				{
					p.Zusatzangaben.Add(new("Steuer", satz.Hinweis));
				}
			}
			else if (sondersatz != null)
			{
				p.SteuerKategorie = "S";
				p.SteuerSatz = sondersatz;
				p.Zusatzangaben.Add(new("Steuersatz", "Besonderes Verfahren (OSS)"));
			}
			else if (_marge)
			{
				p.SteuerKategorie = "E";
				p.Zusatzangaben.Add(new("Steuer", "Margenbesteuerung"));
			}
			else if (steuerzeilen.Count == 1)
			{
				// With exactly one tax line, the line takes over its category and rate, e.g. a
				// single S line at 23 gives every otherwise unrated line S at 23.
				p.SteuerKategorie = steuerzeilen[0].Kategorie;
				p.SteuerSatz = steuerzeilen[0].Satz;
			}
			else
			{
				if (satzRoh != null)
				{
					p.Zusatzangaben.Add(new("Steuersatz (KSeF)", satzRoh));
				}
				// With several or no tax lines, the category falls back to S and the rate stays
				// unset.
				p.SteuerKategorie = "S";
			}
			if (xml.Text(e, "f:P_12_Zal_15") == "1")
			{
				p.Zusatzangaben.Add(new("Anlage 15", "Ware oder Leistung aus Anlage 15 des UStG-PL (geteilte Zahlung)"));
			}
			if (xml.Dezimal(e, "f:KwotaAkcyzy") is { } v)
			{
				p.Zusatzangaben.Add(new("Enthaltene Verbrauchsteuer", Format.Betrag(v, r.Waehrung)));
			}
			if (xml.Dezimal(e, "f:KursWaluty") is { } kurs)
			{
				p.Zusatzangaben.Add(new("Wechselkurs", Format.Menge(kurs)));
			}
			if (xml.Text(e, "f:StanPrzed") == "1")
			{
				p.Zusatzangaben.Add(new("Korrektur", "Stand vor der Korrektur"));
				// Lines before correction still go into r.Positionen; recording them here is what
				// later blocks the line total and steers DodatkowyOpis.
				_vorZustand.Add(p);
			}
			return (p, bruttoGrundlage, positionsBrutto != null || positionsNetto != null);
		}

		/// <summary>
		/// Ordnet den Rabatt (P_10) als Abschlag zu, wenn er zum Positionsbetrag passt,
		/// sonst als Zusatzangabe.
		/// </summary>
		/// <param name="p">Position.</param>
		/// <param name="rabatt">Rabatt.</param>
		void Rabatt(Position p, decimal rabatt)
		{
			// Two readings of P_10 are tried against quantity times price minus the line amount.
			// As a total: 10 × 5.00 = 50.00, amount 45.00, P_10 5.00. Per unit: P_10 0.50 gives 10
			// × 0.50 = 5.00 off, again 45.00. With quantity 0 only the total reading can match,
			// and anything else becomes a note.
			decimal basis = Math.Round(p.Menge * p.Preis, 2, MidpointRounding.AwayFromZero);
			if (Math.Abs(basis - rabatt - p.Betrag) <= Toleranz)
			{
				p.ZuAbschlaege.Add(new() { IstZuschlag = false, Betrag = rabatt, Grund = "Rabatt (upust)" });
			}
			else if (p.Menge != 0 && Math.Abs(basis - Math.Round(p.Menge * rabatt, 2, MidpointRounding.AwayFromZero) - p.Betrag) <= Toleranz)
			{
				p.ZuAbschlaege.Add(new()
				{
					IstZuschlag = false,
					Betrag = Math.Round(p.Menge * rabatt, 2, MidpointRounding.AwayFromZero),
					Grund = "Rabatt (upust) von " + Format.Preis(rabatt, r.Waehrung) + " je Einheit"
				});
			}
			else
			{
				p.Zusatzangaben.Add(new("Rabatt (upust)", Format.Preis(rabatt, r.Waehrung)));
			}
		}

		/// <summary>
		/// Zusätzliche Beschreibungen (DodatkowyOpis): zur Position, falls eine Zeilennummer passt, sonst als Hinweis.
		/// </summary>
		/// <param name="fa">Fa.</param>
		void DodatkowyOpis(XElement fa)
		{
			foreach (XElement o in xml.Elemente(fa, "f:DodatkowyOpis").ToList())
			{
				string? klucz = xml.Text(o, "f:Klucz");
				string? wert = xml.Text(o, "f:Wartosc");
				string? nr = xml.Text(o, "f:NrWiersza");
				if (klucz == null && wert == null)
				{
					continue;
				}
				// Bevorzugt die Positionen nach der Korrektur.
				List<Position> pos = nr == null ? [] : r.Positionen.Where(p => p.Id == nr).ToList();
				// Entries whose number matches no line, and entries without a number, fall to the
				// note branch below.
				if (pos.Count > 0)
				{
					// When a number is shared by lines before and after correction, only the later
					// ones get the entry. If all matches are lines before correction, they all get
					// it, and several matching lines after correction all receive it.
					List<Position> ziel = pos.Where(p => !_vorZustand.Contains(p)).ToList();
					foreach (Position p in ziel.Count > 0 ? ziel : pos)
					{
						p.Zusatzangaben.Add(new(klucz ?? "Zusatzangabe", wert ?? ""));
					}
				}
				else
				{
					// The key becomes the topic, with a generic label when there is no key.
					H(wert ?? "", klucz == null ? "Zusatzangabe" : klucz);
				}
			}
		}

		/// <summary>
		/// Gesamtbetrag, Belastungen und Abzüge (Rozliczenie), Zahlung und Zahlbetrag.
		/// </summary>
		/// <param name="fa">Fa.</param>
		void Abrechnung(XElement fa)
		{
			Summen s = r.Summen;
			// Brutto comes only from P_15 and is not recomputed from the tax lines.
			s.Brutto = xml.Dezimal(fa, "f:P_15");

			// Belastungen und Abzüge.
			XElement? abrechnung = xml.Element(fa, "f:Rozliczenie");
			decimal belastungen = 0, abzuege = 0;
			// Every charge adds to the running total, and non-zero ones become third-party entries
			// with a positive amount; deductions are summed the same way but recorded negated.
			foreach (XElement b in xml.Elemente(abrechnung, "f:Obciazenia").ToList())
			{
				decimal betrag = xml.Dezimal(b, "f:Kwota") ?? 0;
				string? grund = xml.Text(b, "f:Powod");
				belastungen += betrag;
				if (betrag != 0)
				{
					r.Drittzahlungen.Add(new("Belastung", betrag, grund == null ? "Belastung" : "Belastung: " + grund));
				}
			}
			foreach (XElement a in xml.Elemente(abrechnung, "f:Odliczenia").ToList())
			{
				decimal betrag = xml.Dezimal(a, "f:Kwota") ?? 0;
				string? grund = xml.Text(a, "f:Powod");
				abzuege += betrag;
				if (betrag != 0)
				{
					r.Drittzahlungen.Add(new("Abzug", -betrag, grund == null ? "Abzug" : "Abzug: " + grund));
				}
			}
			// The document's own sums of charges and deductions are queried, but the computation
			// below uses the totals summed above.
			xml.Dezimal(abrechnung, "f:SumaObciazen");
			xml.Dezimal(abrechnung, "f:SumaOdliczen");
			decimal? doZaplaty = xml.Dezimal(abrechnung, "f:DoZaplaty");
			decimal? doRozliczenia = xml.Dezimal(abrechnung, "f:DoRozliczenia");

			// Zahlung.
			decimal? vorausgezahlt = Zahlung(xml.Element(fa, "f:Platnosc"), s.Brutto);
			// Zahlung must receive Brutto already set, because the paid flag counts the whole
			// gross amount as prepaid.
			s.Vorauszahlung = vorausgezahlt;

			// Amount due is DoZaplaty as given, else DoRozliczenia negated, else computed: Brutto
			// 1000, prepaid 200, charges 50 and deductions 30 give 820. With none of these,
			// Zahlbetrag is left untouched.
			if (doZaplaty != null)
			{
				s.Zahlbetrag = doZaplaty;
			}
			else if (doRozliczenia != null)
			{
				s.Zahlbetrag = -doRozliczenia;
			}
			else if (s.Brutto != null)
			{
				s.Zahlbetrag = s.Brutto.Value - (vorausgezahlt ?? 0) + belastungen - abzuege;
			}
		}

		/// <summary>
		/// Liest die Zahlungsangaben (Platnosc): bereits Bezahltes, Termine, Zahlungsform,
		/// Bankkonten, Skonto und Zahlungslink.
		/// </summary>
		/// <param name="pl">Platnosc.</param>
		/// <param name="brutto">Brutto.</param>
		/// <returns>Bereits geleistete Zahlungen.</returns>
		decimal? Zahlung(XElement? pl, decimal? brutto)
		{
			// Without Platnosc nothing is read, no payment data is set and no prepayment is
			// reported.
			if (pl == null)
			{
				return null;
			}
			List<string?> bedingungen = [];
			decimal? vorausgezahlt = null;

			Zahlung zahlung = r.Zahlung;
			bool bezahlt = xml.Text(pl, "f:Zaplacono") == "1";
			DateOnly? zahldatum = Datum(xml.Text(pl, "f:DataZaplaty"));
			if (bezahlt)
			{
				bedingungen.Add(zahldatum == null ? "Bereits bezahlt." : "Bereits bezahlt am " + Format.Datum(zahldatum.Value) + ".");
				// The paid flag counts the whole gross amount as prepaid, and partial payments
				// below are added on top, so a paid invoice of 1000 with a listed partial payment
				// of 300 reports 1300.
				vorausgezahlt = brutto;
			}

			string? teilMarker = xml.Text(pl, "f:ZnacznikZaplatyCzesciowej");
			List<string?> teilzahlungen = [];
			foreach (XElement tz in xml.Elemente(pl, "f:ZaplataCzesciowa").ToList())
			{
				// A partial payment without an amount counts as 0 but still appears as a text
				// line.
				decimal betrag = xml.Dezimal(tz, "f:KwotaZaplatyCzesciowej") ?? 0;
				DateOnly? datum = Datum(xml.Text(tz, "f:DataZaplatyCzesciowej"));
				string? form = FormText(tz);
				vorausgezahlt = (vorausgezahlt ?? 0) + betrag;
				teilzahlungen.Add(Verbinde(" ",
					"Teilzahlung",
					datum == null ? null : "vom " + Format.Datum(datum.Value) + ":",
					B(betrag),
					form == null ? null : "(" + form + ")"));
			}
			// Marker 2 adds the fully-paid sentence; marker 1 adds its sentence only when no
			// partial payments are listed.
			if (teilMarker == "2")
			{
				bedingungen.Add("In mehreren Teilzahlungen vollständig bezahlt.");
			}
			else if (teilMarker == "1" && teilzahlungen.Count == 0)
			{
				bedingungen.Add("Teilweise bezahlt.");
			}
			bedingungen.AddRange(teilzahlungen);

			List<DateOnly> termine = [];
			foreach (XElement t in xml.Elemente(pl, "f:TerminPlatnosci").ToList())
			{
				DateOnly? termin = Datum(xml.Text(t, "f:Termin"));
				if (termin != null)
				{
					termine.Add(termin.Value);
				}
				XElement? beschreibung = xml.Element(t, "f:TerminOpis");
				if (beschreibung != null)
				{
					string? menge = xml.Text(beschreibung, "f:Ilosc");
					string? zeiteinheit = xml.Text(beschreibung, "f:Jednostka");
					string? ereignis = xml.Text(beschreibung, "f:ZdarzeniePoczatkowe");
					// A non-numeric count falls back to 0 when choosing the unit's wording, while
					// the raw text is still printed; the Replace collapses the double space left
					// when a part is missing.
					long anzahl = long.TryParse(menge, NumberStyles.Integer, CultureInfo.InvariantCulture, out long wert) ? wert : 0;
					bedingungen.Add($"Zahlungsziel: {menge} {KsefCodes.Zeiteinheit(zeiteinheit, anzahl)} nach {KsefCodes.Startereignis(ereignis)}"
								.Replace("  ", " "));
				}
			}
			if (termine.Count > 0)
			{
				// The earliest parsed date becomes Faelligkeit; the sorted list of all dates is
				// added only when there are at least two.
				r.Faelligkeit = termine.Min();
			}
			if (termine.Count > 1)
			{
				bedingungen.Add("Zahlungstermine: " + string.Join(", ", termine.Order().Select(Format.Datum)));
			}

			if (bedingungen.Count > 0)
			{
				// Conditions are joined one per line, in the order: paid, partial-payment marker,
				// partial payments, term descriptions, list of dates.
				zahlung.Bedingungen = string.Join("\n", bedingungen);
			}

			// Zahlungsform.
			string? formText = FormText(pl, out string? payCode);
			// Code and text of the payment form are set together, and only when a form was found.
			if (formText != null)
			{
				zahlung.ArtCode = payCode;
				zahlung.ArtText = formText;
			}

			// Bankkonten, auch des Faktors.
			foreach (XElement konto in xml.Elemente(pl, "f:RachunekBankowy").ToList())
			{
				Konto(konto, null);
			}
			foreach (XElement konto in xml.Elemente(pl, "f:RachunekBankowyFaktora").ToList())
			{
				// Factor accounts carry the name of the role-1 party from Podmiot3, or a fixed
				// label when there was none.
				Konto(konto, _faktor ?? "Faktor");
			}

			// Skonto.
			XElement? skonto = xml.Element(pl, "f:Skonto");
			if (skonto != null)
			{
				string? hoehe = xml.Text(skonto, "f:WysokoscSkonta");
				string? skontoBedingungen = xml.Text(skonto, "f:WarunkiSkonta");
				// Amount and conditions are joined with "; "; a block with neither adds no
				// discount entry.
				string? skontoAngabe = Verbinde("; ", hoehe, skontoBedingungen == null ? null : "Bedingungen: " + skontoBedingungen);
				if (skontoAngabe != null)
				{
					zahlung.Skonto.Add(skontoAngabe);
				}
			}

			// Zahlungslink.
			H(xml.Text(pl, "f:LinkDoPlatnosci"), "Link zur Zahlung");

			// Kennung der Zahlung (IPKSeF).
			zahlung.Verwendungszweck = xml.Text(pl, "f:IPKSeF");

			return vorausgezahlt;
		}


		/// <summary>
		/// Text der Zahlungsform.
		/// </summary>
		/// <param name="b">Element mit Zahlungsform.</param>
		/// <returns>Text oder null.</returns>
		string? FormText(XElement b)
		{
			return FormText(b, out _);
		}

		/// <summary>
		/// Zahlungsform aus FormaPlatnosci, sonst PlatnoscInna mit OpisPlatnosci.
		/// </summary>
		/// <param name="b">Element mit Zahlungsform.</param>
		/// <param name="artCode">Ausgabe: UN/CEFACT-Code oder null.</param>
		/// <returns>Text oder null.</returns>
		string? FormText(XElement b, out string? artCode)
		{
			artCode = null;
			string? form = xml.Text(b, "f:FormaPlatnosci");
			bool andere = xml.Text(b, "f:PlatnoscInna") == "1";
			string? beschreibung = xml.Text(b, "f:OpisPlatnosci");
			// FormaPlatnosci wins; only without it do PlatnoscInna or a description lead to the
			// fallback code and text.
			if (form != null)
			{
				(artCode, string text) = KsefCodes.Zahlungsform(form);
				return text;
			}
			if (andere || beschreibung != null)
			{
				artCode = "ZZZ";
				return beschreibung ?? "Andere Zahlungsart";
			}
			return null;
		}

		/// <summary>
		/// Übernimmt ein Bankkonto; Bankname und Beschreibung werden Hinweis.
		/// </summary>
		/// <param name="k">Konto.</param>
		/// <param name="inhaber">Kontoinhaber oder null.</param>
		void Konto(XElement k, string? inhaber)
		{
			string? nr = xml.Text(k, "f:NrRB");
			string? swift = xml.Text(k, "f:SWIFT");
			string? bank = xml.Text(k, "f:NazwaBanku");
			string? kontobeschreibung = xml.Text(k, "f:OpisRachunku");
			xml.Text(k, "f:RachunekWlasnyBanku");
			// An account without NrRB is dropped after its fields have been queried.
			if (nr == null)
			{
				return;
			}
			string iban = Kontonummer(nr);
			r.Zahlung.Konten.Add(new(iban, inhaber, swift));
			string? details = Verbinde(", ", bank, kontobeschreibung);
			if (details != null)
			{
				H(Format.Iban(iban) + ": " + details, "Bankverbindung");
			}
		}

		/// <summary>
		/// Bereinigt die Kontonummer; 26 Ziffern gelten als polnische IBAN ohne Länderkürzel.
		/// </summary>
		/// <param name="nr">Konto.</param>
		/// <returns>Ergebnis.</returns>
		static string Kontonummer(string nr)
		{
			string bereinigt = new(nr.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
			// Spaces and hyphens are removed. Exactly 26 ASCII digits get PL prepended; any other
			// result, such as a number already starting with letters, is returned as cleaned.
			return bereinigt.Length == 26 && bereinigt.All(char.IsAsciiDigit) ? "PL" + bereinigt : bereinigt;
		}

		/// <summary>
		/// Liest die Transaktionsbedingungen (WarunkiTransakcji).
		/// </summary>
		/// <param name="wt">WarunkiTransakcji.</param>
		void Transaktion(XElement? wt)
		{
			if (wt == null)
			{
				return;
			}
			// Es kann mehrere geben.
			Vorgaenge(wt, "f:Umowy", "f:NrUmowy", "f:DataUmowy", "Vertrag",
				nr => r.Vertragsnummer = nr);
			// Contracts and orders share Vorgaenge; each setter receives only the first number
			// found.
			Vorgaenge(wt, "f:Zamowienia", "f:NrZamowienia", "f:DataZamowienia", "Bestellung",
				nr => r.Bestellnummer = nr);
			List<string> chargen = xml.Texte(wt, "f:NrPartiiTowaru");
			if (chargen.Count > 0)
			{
				H(string.Join(", ", chargen), "Chargennummern");
			}
			H(xml.Text(wt, "f:WarunkiDostawy"), "Lieferbedingungen (Incoterms)");
			decimal? kurs = xml.Dezimal(wt, "f:KursUmowny");
			string? waehrung = xml.Text(wt, "f:WalutaUmowna");
			// Agreed rate and currency form one note when either of them is present.
			if (kurs != null || waehrung != null)
			{
				H(Verbinde(" ", kurs == null ? null : Format.Menge(kurs.Value),
						waehrung == null ? null : "(Währung " + waehrung + ")"),
					"Vereinbarter Wechselkurs");
			}
			// Each Transport block gets its own note and may supply the delivery address.
			foreach (XElement t in xml.Elemente(wt, "f:Transport").ToList())
			{
				Transport(t);
			}
			if (xml.Text(wt, "f:PodmiotPosredniczacy") == "1")
			{
				H("Lieferung durch einen vermittelnden Unternehmer (Art. 22 Abs. 2d UStG-PL).", "Kettengeschäft");
			}
		}

		/// <summary>
		/// Verträge oder Bestellungen: die erste Nummer wird übernommen, alle Angaben
		/// werden bei mehreren Einträgen oder mit Datum Hinweis.
		/// </summary>
		/// <param name="wt">WarunkiTransakcji.</param>
		/// <param name="gruppe">Gruppenelement.</param>
		/// <param name="nummer">Nummernelement.</param>
		/// <param name="datum">Datumselement.</param>
		/// <param name="thema">Thema.</param>
		/// <param name="setzeNummer">Setzt die Nummer.</param>
		void Vorgaenge(XElement wt, string gruppe, string nummer, string datum, string thema, Action<string> setzeNummer)
		{
			List<string?> texte = [];
			bool nrGesetzt = false;
			bool hatDatum = false;
			foreach (XElement v in xml.Elemente(wt, gruppe).ToList())
			{
				string? nr = xml.Text(v, nummer);
				DateOnly? dat = Datum(xml.Text(v, datum));
				// Only the first non-null number reaches the setter; later numbers appear only in
				// the note.
				if (nr != null && !nrGesetzt)
				{
					setzeNummer(nr);
					nrGesetzt = true;
				}
				hatDatum |= dat != null;
				if (nr != null || dat != null)
				{
					texte.Add(Verbinde(" ", nr == null ? null : "Nr. " + nr,
						dat == null ? null : "vom " + Format.Datum(dat.Value)));
				}
			}
			// Mehrere Einträge oder Daten nicht verlieren.
			if (texte.Count > 1 || hatDatum)
			{
				// The note is written when there are at least two entries or any date, so a single
				// numbered entry without a date lives only in the model field, while one with a
				// date gives both.
				H(string.Join("\n", texte), thema);
			}
		}

		/// <summary>
		/// Transportangaben als Hinweis; die Zielanschrift wird Lieferanschrift.
		/// </summary>
		/// <param name="t">Transport.</param>
		void Transport(XElement t)
		{
			List<string> frachtangaben = [];
			string? transportart = xml.Text(t, "f:RodzajTransportu");
			string? transportAndere = xml.Text(t, "f:OpisInnegoTransportu");
			xml.Text(t, "f:TransportInny");
			if (transportart != null || transportAndere != null)
			{
				// The coded transport kind wins over the free description.
				frachtangaben.Add("Transportart: " + (transportart != null ? KsefCodes.Transportart(transportart) : transportAndere));
			}
			XElement? befoerderer = xml.Element(t, "f:Przewoznik");
			if (befoerderer != null)
			{
				// The carrier is built by hand instead of through Partei, because its address is
				// in AdresPrzewoznika rather than Adres.
				Partei bp = new();
				XElement? id = xml.Element(befoerderer, "f:DaneIdentyfikacyjne");
				bp.Name = xml.Text(id, "f:Nazwa");
				Identifikation(bp, id, null);
				bp.Anschrift = Anschrift(xml.Element(befoerderer, "f:AdresPrzewoznika"));
				frachtangaben.Add("Beförderer: " + ParteiKurz(bp));
			}
			string? auftrag = xml.Text(t, "f:NrZleceniaTransportu");
			if (auftrag != null)
			{
				frachtangaben.Add("Transportauftrag: " + auftrag);
			}
			string? ladung = xml.Text(t, "f:OpisLadunku");
			string? ladungAndere = xml.Text(t, "f:OpisInnegoLadunku");
			xml.Text(t, "f:LadunekInny");
			if (ladung != null || ladungAndere != null)
			{
				frachtangaben.Add("Ladung: " + (ladung != null ? KsefCodes.Ladung(ladung) : ladungAndere));
			}
			string? verpackung = xml.Text(t, "f:JednostkaOpakowania");
			if (verpackung != null)
			{
				frachtangaben.Add("Verpackungseinheit: " + verpackung);
			}
			string? beginn = ZeitpunktText(xml.Text(t, "f:DataGodzRozpTransportu"));
			if (beginn != null)
			{
				frachtangaben.Add("Beginn: " + beginn);
			}
			string? ende = ZeitpunktText(xml.Text(t, "f:DataGodzZakTransportu"));
			if (ende != null)
			{
				frachtangaben.Add("Ende: " + ende);
			}
			string? von = AnschriftText(Anschrift(xml.Element(t, "f:WysylkaZ")));
			if (von != null)
			{
				frachtangaben.Add("Versand von: " + von);
			}
			foreach (XElement ueber in xml.Elemente(t, "f:WysylkaPrzez").ToList())
			{
				string? anschriftText = AnschriftText(Anschrift(ueber));
				if (anschriftText != null)
				{
					frachtangaben.Add("Versand über: " + anschriftText);
				}
			}
			Anschrift? nach = Anschrift(xml.Element(t, "f:WysylkaDo"));
			string? nachText = AnschriftText(nach);
			if (nachText != null)
			{
				frachtangaben.Add("Versand nach: " + nachText);
				// Lieferanschrift übernehmen, falls noch keine vorhanden ist.
				r.Lieferung ??= new Lieferung { Datum = r.Lieferdatum };
				r.Lieferung.Anschrift ??= nach;
			}
			H(string.Join("\n", frachtangaben), "Transport");
		}

		/// <summary>
		/// Zeitpunkt als „TT.MM.JJJJ HH:mm"; nicht lesbare Werte bleiben unverändert.
		/// </summary>
		/// <param name="roh">Rohtext.</param>
		/// <returns>Text oder null.</returns>
		static string? ZeitpunktText(string? roh)
		{
			if (roh == null)
			{
				return null;
			}
			// A value DateTimeOffset can parse becomes day.month.year hours:minutes at its own
			// offset; anything else is returned unchanged.
			return DateTimeOffset.TryParse(roh, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset dto)
				? dto.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
				: roh;
		}

		/// <summary>
		/// Bestellung oder Vertrag (Zamowienie) bei Vorauszahlungsrechnungen als Hinweis.
		/// </summary>
		/// <param name="b">Zamowienie.</param>
		void Bestellung(XElement? b)
		{
			if (b == null)
			{
				return;
			}
			List<string> angaben = [];
			decimal? gesamt = xml.Dezimal(b, "f:WartoscZamowienia");
			if (gesamt != null)
			{
				angaben.Add("Gesamtwert der Bestellung brutto: " + B(gesamt.Value));
			}
			foreach (XElement w in xml.Elemente(b, "f:ZamowienieWiersz").ToList())
			{
				string? nr = xml.Text(w, "f:NrWierszaZam");
				string? bez = xml.Text(w, "f:P_7Z");
				string? beschreibung = xml.Text(w, "f:P_8AZ");
				decimal? menge = xml.Dezimal(w, "f:P_8BZ");
				decimal? preis = xml.Dezimal(w, "f:P_9AZ");
				decimal? netto = xml.Dezimal(w, "f:P_11NettoZ");
				decimal? steuer = xml.Dezimal(w, "f:P_11VatZ");
				string? steuersatz = xml.Text(w, "f:P_12Z");
				decimal? sondersatz = xml.Dezimal(w, "f:P_12Z_XII");
				// StanPrzedZ marks an order line as the state before correction; unlike invoice
				// lines, it only adds text here.
				bool stornoW = xml.Text(w, "f:StanPrzedZ") == "1";
				List<string?> kenn = [];
				string? artikelnrW = xml.Text(w, "f:IndeksZ");
				kenn.Add(artikelnrW == null ? null : "Art.-Nr. " + artikelnrW);
				string? gtinW = xml.Text(w, "f:GTINZ");
				kenn.Add(gtinW == null ? null : "GTIN " + gtinW);
				string? pkwiuW = xml.Text(w, "f:PKWiUZ");
				kenn.Add(pkwiuW == null ? null : "PKWiU " + pkwiuW);
				string? cnW = xml.Text(w, "f:CNZ");
				kenn.Add(cnW == null ? null : "CN " + cnW);
				string? pkobW = xml.Text(w, "f:PKOBZ");
				kenn.Add(pkobW == null ? null : "PKOB " + pkobW);
				string? gtuW = xml.Text(w, "f:GTUZ");
				kenn.Add(gtuW == null ? null : KsefCodes.Gtu(gtuW));
				string? procedura = xml.Text(w, "f:ProceduraZ");
				kenn.Add(procedura == null ? null : "Verfahren " + procedura);
				if (xml.Dezimal(w, "f:KwotaAkcyzyZ") is { } v)
				{
					kenn.Add("Verbrauchsteuer " + B(v));
				}
				kenn.Add(xml.Text(w, "f:P_12Z_Zal_15") == "1" ? "Anlage 15" : null);
				xml.Text(w, "f:UU_IDZ");
				string? satzText;
				if (steuersatz != null)
				{
					// A rate code that KsefCodes recognises is shown as a percentage, an
					// unrecognised one raw; the OSS rate is used only when P_12Z is absent.
					satzText = KsefCodes.Satz(steuersatz)?.Satz is { } satzWert
						? "Steuersatz " + Format.Prozent(satzWert)
						: "Steuersatz " + steuersatz;
				}
				else
				{
					satzText = sondersatz == null ? null : "Steuersatz " + Format.Prozent(sondersatz.Value);
				}
				// Quantity and unit description are joined and trimmed, so a missing unit leaves
				// no trailing space.
				string? mengeText = menge == null ? null : (Format.Menge(menge.Value) + " " + beschreibung).Trim();
				// The position prefix loses its trailing colon and space when P_7Z is missing:
				// "Pos. 2: " becomes "Pos. 2".
				string? zeile = Verbinde(", ",
					nr == null ? null : ("Pos. " + nr + ": " + bez).TrimEnd(' ', ':'),
					mengeText,
					preis == null ? null : "Einzelpreis " + Format.Preis(preis.Value, r.Waehrung),
					netto == null ? null : "netto " + B(netto.Value),
					steuer == null ? null : "Steuer " + B(steuer.Value),
					satzText,
					Verbinde(", ", kenn.ToArray()),
					stornoW ? "Stand vor der Korrektur" : null);
				if (zeile != null)
				{
					angaben.Add(zeile);
				}
			}
			// All order lines and the total form one note; an order without any of them adds
			// nothing.
			H(string.Join("\n", angaben), "Bestellung oder Vertrag (Vorauszahlung)");
		}

		/// <summary>
		/// Fußzeile (Stopka): Informationen als Hinweise, das erste Register
		/// (KRS, REGON, BDO) zum Verkäufer, weitere als Hinweis.
		/// </summary>
		/// <param name="s">Stopka.</param>
		void Stopka(XElement? s)
		{
			if (s == null)
			{
				return;
			}
			foreach (XElement inf in xml.Elemente(s, "f:Informacje").ToList())
			{
				// Each footer text becomes a note without a topic.
				H(xml.Text(inf, "f:StopkaFaktury"), null);
			}
			// Das erste Register gehört zum Verkäufer; weitere bleiben als Hinweis erhalten.
			bool erste = true;
			foreach (XElement reg in xml.Elemente(s, "f:Rejestry").ToList())
			{
				string? voll = xml.Text(reg, "f:PelnaNazwa");
				string? krs = xml.Text(reg, "f:KRS");
				string? regon = xml.Text(reg, "f:REGON");
				string? bdo = xml.Text(reg, "f:BDO");
				// Only the first register block writes to the seller, so KRS, REGON and BDO of
				// later blocks never replace it.
				if (erste)
				{
					erste = false;
					Partei v = r.Verkaeufer;
					// The full name becomes Handelsname only when it differs from the seller's
					// name in an exact, case-sensitive comparison.
					if (voll != null && !string.Equals(voll, v.Name, StringComparison.Ordinal))
					{
						v.Handelsname = voll;
					}
					if (krs != null)
					{
						v.Registernummer = "KRS " + krs;
					}
					if (regon != null)
					{
						v.Kennungen.Add(new(regon, "REGON"));
					}
					if (bdo != null)
					{
						v.Kennungen.Add(new(bdo, "BDO"));
					}
				}
				else
				{
					// Each further register block is flattened into one note.
					H(Verbinde(", ", voll, krs == null ? null : "KRS " + krs,
						regon == null ? null : "REGON " + regon, bdo == null ? null : "BDO " + bdo),
						"Weiteres Register");
				}
			}
		}

		/// <summary>
		/// Anlage zur Rechnung (Zalacznik): Datenblöcke mit Metadaten, Text und Tabellen als Hinweise.
		/// </summary>
		/// <param name="a">Anlage.</param>
		void Anlage(XElement? a)
		{
			if (a == null)
			{
				return;
			}
			foreach (XElement blockElement in xml.Elemente(a, "f:BlokDanych").ToList())
			{
				string? kopf = xml.Text(blockElement, "f:ZNaglowek");
				List<string> zeilen = [];
				foreach (XElement m in xml.Elemente(blockElement, "f:MetaDane").ToList())
				{
					// Metadata pairs become "key: value" lines.
					zeilen.Add(xml.Text(m, "f:ZKlucz") + ": " + xml.Text(m, "f:ZWartosc"));
				}
				// Paragraphs are read through the path f:Tekst/f:Akapit.
				foreach (string absatz in xml.Texte(blockElement, "f:Tekst/f:Akapit"))
				{
					zeilen.Add(absatz);
				}
				foreach (XElement tabelle in xml.Elemente(blockElement, "f:Tabela").ToList())
				{
					string? kopfzeile = xml.Text(tabelle, "f:Opis");
					if (kopfzeile != null)
					{
						zeilen.Add(kopfzeile);
					}
					foreach (XElement m in xml.Elemente(tabelle, "f:TMetaDane").ToList())
					{
						zeilen.Add(xml.Text(m, "f:TKlucz") + ": " + xml.Text(m, "f:TWartosc"));
					}
					// A column without NKom keeps its place in the header row, so the headers stay
					// aligned with the cells.
					List<string> spalten = xml.Elemente(tabelle, "f:TNaglowek/f:Kol").Select(k => xml.Text(k, "f:NKom") ?? "").ToList();
					if (spalten.Count > 0)
					{
						zeilen.Add(string.Join(" | ", spalten));
					}
					foreach (XElement zeile in xml.Elemente(tabelle, "f:Wiersz").ToList())
					{
						// Cell text is taken from the element's Value and trimmed, not read
						// through xml.Text.
						zeilen.Add(string.Join(" | ", xml.Elemente(zeile, "f:WKom").Select(k => k.Value.Trim())));
					}
					foreach (XElement s in xml.Elemente(tabelle, "f:Suma").ToList())
					{
						zeilen.Add("Summe: " + string.Join(" | ", xml.Elemente(s, "f:SKom").Select(k => k.Value.Trim())));
					}
				}
				H(string.Join("\n", zeilen), kopf == null ? "Anlage zur Rechnung" : "Anlage: " + kopf);
			}
		}


		/// <summary>
		/// Fügt einen Hinweis hinzu, sofern der Text nicht leer ist.
		/// </summary>
		/// <param name="text">Text.</param>
		/// <param name="thema">Thema.</param>
		void H(string? text, string? thema = null)
		{
			// Null or whitespace-only texts are dropped and the rest are trimmed, so callers can
			// pass optional fields straight through.
			if (!string.IsNullOrWhiteSpace(text))
			{
				r.Hinweise.Add(new(text.Trim(), thema));
			}
		}

		/// <summary>
		/// Betrag in der Rechnungswährung.
		/// </summary>
		/// <param name="betrag">Betrag.</param>
		/// <returns>Ergebnis.</returns>
		string B(decimal betrag) => Format.Betrag(betrag, r.Waehrung);

		/// <summary>
		/// Liest ein Datum (JJJJ-MM-TT, eine Uhrzeit wird abgeschnitten); sonst Leserhinweis.
		/// </summary>
		/// <param name="roh">Rohtext.</param>
		/// <returns>Datum.</returns>
		DateOnly? Datum(string? roh)
		{
			if (roh == null)
			{
				return null;
			}
			// Only the first ten characters are parsed, so a value with a time part after the date
			// still yields its date.
			if (DateOnly.TryParseExact(roh.Length > 10 ? roh[..10] : roh, "yyyy-MM-dd",
				CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly wert))
			{
				return wert;
			}
			r.LeserHinweise.Add("Datum im unbekannten Format: " + roh);
			return null;
		}

		/// <summary>
		/// Leerer Text wird null.
		/// </summary>
		/// <param name="s">Text.</param>
		/// <returns>Text oder null.</returns>
		static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

		/// <summary>
		/// Verbindet die nicht leeren Teile mit dem Trenner.
		/// </summary>
		/// <param name="trenner">Trenner.</param>
		/// <param name="teile">Teile.</param>
		/// <returns>Ergebnis oder null.</returns>
		static string? Verbinde(string trenner, params string?[] teile)
		{
			// Null and whitespace-only parts are dropped before joining. With none left the result
			// is null, which lets a nested Verbinde call vanish from the outer join.
			List<string?> noetig = teile.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
			return noetig.Count == 0 ? null : string.Join(trenner, noetig);
		}

		/// <summary>
		/// Quelle einer Steuerzeile: Felder für Grundlage und Steuer, Kategorie, zulässige Sätze, Grund.
		/// </summary>
		sealed record Quelle(string P13, string P14, string Kategorie, decimal[] Saetze, string? Grund, bool SatzAusPosition);
	}
}
