/*
 * Turns a Cross Industry Invoice XML document into a Rechnung model. Lies wraps the document in an
 * XmlZugriff accessor bound to the rsm, ram, udt and qdt prefixes, and a private Zustand object
 * walks the tree from context and header through agreement, delivery and settlement to the line
 * items, filling the model as it goes. Most lookups go through that shared accessor. Afterwards
 * the accessor is asked for what was not read and for its collected messages, so values with no
 * field in the model are still fetched and their result dropped. Settlement is read before the
 * line items and sets the currency and tax currency that later steps compare against. Line items
 * are collected first and only then nested under their parent lines, with cyclic parent references
 * left flat.
 */
using System.Globalization;
using System.Xml.Linq;
using LanleLor.ERechnung.Kern.Modell;

namespace LanleLor.ERechnung.Kern.Leser;

/// <summary>
/// Liest eine Rechnung im UN/CEFACT-Fremdformat (Cross Industry Invoice, CII) aus XML.
/// </summary>
public static class CiiLeser
{
    /// <summary>
    /// Maps the prefixes used in every path string below ("rsm:", "ram:", "udt:", "qdt:") to their
    /// namespaces. A path that uses a prefix not in this table can't be written against this
    /// accessor.
    /// </summary>
    private static readonly Dictionary<string, string> Praefixe = new()
    {
        ["rsm"] = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100",
        ["ram"] = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100",
        ["udt"] = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100",
        ["qdt"] = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100",
    };

    /// <summary>Liest die Rechnung aus dem Dokument.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="dok"/> ist <c>null</c>.</exception>
    public static Rechnung Lies(XDocument dok)
    {
        ArgumentNullException.ThrowIfNull(dok);
        // One accessor and one model are shared by the whole walk. Zustand holds both, so every
        // step writes into the same Rechnung and records reads and messages in the same place.
        var z = new XmlZugriff(dok, Praefixe);
        var r = new Rechnung();
        var zustand = new Zustand(z, r);
        zustand.Alles();
        // Runs only after the full walk. Anything the steps above did not touch through the
        // accessor ends up in NichtAusgewertet, so a new model field must be read through zugriff
        // to leave this list.
        r.NichtAusgewertet = z.NichtGelesen();
        // Messages from the accessor (for example bad Base64 or bad numbers) are appended after
        // any date hints that Datum has already written straight into LeserHinweise.
        r.LeserHinweise.AddRange(z.Meldungen);
        return r;
    }

    /// <summary>
    /// Carries the accessor and the target invoice through the reading steps. One instance is used
    /// for a single document, and its methods call each other in the order Alles sets.
    /// </summary>
    private sealed class Zustand
    {
        /// <summary>
        /// Used by Zahlungsarten for direct XElement lookups that bypass the accessor's prefix
        /// handling.
        /// </summary>
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        private XmlZugriff zugriff;
        private Rechnung rechnung;

        public Zustand(XmlZugriff z, Rechnung r)
        {
            zugriff = z;
            rechnung = r;
        }


        // Den gesamten Dateninhalt gemäß Datenmodell ausgeben.
        public void Alles()
        {
            XElement wurzel = this.zugriff.Wurzel;
            this.Kontext(this.zugriff.Element(wurzel, "rsm:ExchangedDocumentContext"));
            this.Kopf(this.zugriff.Element(wurzel, "rsm:ExchangedDocument"));

            // The transaction element holds the agreement, delivery, settlement and all line
            // items.
            XElement transaktion = this.zugriff.Element(wurzel, "rsm:SupplyChainTradeTransaction");
            this.Vereinbarung(this.zugriff.Element(transaktion, "ram:ApplicableHeaderTradeAgreement"));
            this.Lieferung(this.zugriff.Element(transaktion, "ram:ApplicableHeaderTradeDelivery"));
            // Settlement comes before the line items and after agreement and delivery. Nothing in
            // the line-item code depends on delivery data, but Skonto and Summen need the currency
            // set at the start of Abrechnung.
            this.Abrechnung(this.zugriff.Element(transaktion, "ram:ApplicableHeaderTradeSettlement"));
            this.Positionen(this.zugriff.Elemente(
                transaktion,
                "ram:IncludedSupplyChainTradeLineItem").ToList());
        }


        private void Kontext(XElement k)
        {
            this.rechnung.Spezifikation = this.zugriff.Text(k, "ram:GuidelineSpecifiedDocumentContextParameter/ram:ID");
            this.rechnung.Prozess = this.zugriff.Text(k, "ram:BusinessProcessSpecifiedDocumentContextParameter/ram:ID");
        }


        private void Kopf(XElement d)
        {
            this.rechnung.Nummer = this.zugriff.Text(d, "ram:ID");
            this.rechnung.ArtCode = this.zugriff.Text(d, "ram:TypeCode");
            this.rechnung.Datum = this.Datum(this.zugriff.Element(d, "ram:IssueDateTime"));
            // Each note may have several Content elements. They are joined with line breaks, and a
            // note whose joined text is empty is dropped even if it has a SubjectCode.
            foreach (XElement notiz in this.zugriff.Elemente(d, "ram:IncludedNote"))
            {
                string text = string.Join("\n", this.zugriff.Texte(notiz, "ram:Content"));
                string? code = this.zugriff.Text(notiz, "ram:SubjectCode");
                if (text.Length > 0)
                {
                    this.rechnung.Hinweise.Add(new Hinweistext(text, code));
                }
            }
        }


        private void Vereinbarung(XElement a)
        {
            this.rechnung.Kaeuferreferenz = this.zugriff.Text(a, "ram:BuyerReference");
            // Seller and buyer always get a Partei object; if the element is missing, Partei
            // returns an empty one rather than null.
            this.rechnung.Verkaeufer = this.Partei(this.zugriff.Element(a, "ram:SellerTradeParty"));
            this.rechnung.Kaeufer = this.Partei(this.zugriff.Element(a, "ram:BuyerTradeParty"));

            // Unlike seller and buyer, the tax representative is set only when the element exists,
            // so Steuervertreter stays at its model default otherwise.
            XElement? stv = this.zugriff.Element(a, "ram:SellerTaxRepresentativeTradeParty");
            if (stv is not null)
            {
                this.rechnung.Steuervertreter = this.Partei(stv);
            }

            this.rechnung.Auftragsnummer = this.zugriff.Text(a, "ram:SellerOrderReferencedDocument/ram:IssuerAssignedID");
            this.rechnung.Bestellnummer = this.zugriff.Text(a, "ram:BuyerOrderReferencedDocument/ram:IssuerAssignedID");
            this.rechnung.Vertragsnummer = this.zugriff.Text(a, "ram:ContractReferencedDocument/ram:IssuerAssignedID");
            // Only type codes 916 (attachment), 50 and 130 are taken over. For 50 and 130 the
            // first document wins because of the null guards; further ones, and any other type
            // code, are skipped here.
            foreach (XElement doc in this.zugriff.Elemente(a, "ram:AdditionalReferencedDocument"))
            {
                string? typ = this.zugriff.Text(doc, "ram:TypeCode");
                switch (typ)
                {
                    case "916":
                        this.Anhang(doc);
                        break;
                    case "50" when this.rechnung.Ausschreibung is null:
                        this.rechnung.Ausschreibung = this.zugriff.Text(doc, "ram:IssuerAssignedID");
                        break;
                    case "130" when this.rechnung.Objektkennung is null:
                        this.rechnung.Objektkennung = this.Objektkennung(doc);
                        break;
                }
            }

            this.rechnung.Projektnummer = this.zugriff.Text(a, "ram:SpecifiedProcuringProject/ram:ID");
            this.rechnung.Projektname = this.zugriff.Text(a, "ram:SpecifiedProcuringProject/ram:Name");
        }


        /// <summary>
        /// Returns null when the document has no IssuerAssignedID, so a later type-130 document can
        /// still fill the slot in the callers' first-wins checks.
        /// </summary>
        private Kennung? Objektkennung(XElement doc)
        {
            string? wert = this.zugriff.Text(doc, "ram:IssuerAssignedID");
            return wert is null ? null : new Kennung(wert, this.zugriff.Text(doc, "ram:ReferenceTypeCode"));
        }


        private void Anhang(XElement doc)
        {
            string? kennung = this.zugriff.Text(doc, "ram:IssuerAssignedID");
            string? bezeichnung = this.zugriff.Text(doc, "ram:Name");
            string? quelle = this.zugriff.Text(doc, "ram:URIID");
            XElement? objekt = this.zugriff.Element(doc, "ram:AttachmentBinaryObject");
            // Stays empty when there is no binary object, when its text is blank, or when decoding
            // fails. In all three cases the attachment is still added below.
            byte[] inhalt = [];
            if (objekt is not null)
            {
                // Base64-Inhalt ist keine Nutzinformation des Datenmodells, sondern Träger der Datei; Leerraum
                // wird entfernt.
                this.zugriff.Markiere(objekt, true);
                // Whitespace is removed because line-wrapped Base64 would otherwise fail
                // Convert.FromBase64String. For example, "QUJD\n REVG" becomes "QUJDREVG" before
                // decoding.
                string base64 = string.Concat(objekt.Value.Where(c => !char.IsWhiteSpace(c)));
                if (base64.Length > 0)
                {
                    try
                    {
                        inhalt = Convert.FromBase64String(base64);
                    }
                    catch (FormatException)
                    {
                        // On bad data the error is recorded and reading goes on, leaving inhalt
                        // empty. The label falls back from the document ID to its name.
                        this.zugriff.Meldungen.Add($"Anhang „{kennung ?? bezeichnung}“ enthält ungültige Base64-Daten.");
                    }
                }
            }

            // The file name comes from the filename attribute, then the document ID, then its
            // name, and "Anhang" as the last resort. So a document with no fields at all is still
            // named.
            string name = this.zugriff.Text(objekt, "@filename") ?? kennung ?? bezeichnung ?? "Anhang";
            this.rechnung.Anhaenge.Add(
                new Anhang(name, this.zugriff.Text(objekt, "@mimeCode"), bezeichnung, inhalt, quelle) { Kennung = kennung });
        }


        /// <summary>
        /// Builds a party from a trade-party element. The callers also use it for delivery and
        /// invoicee parties via ParteiText, which keeps only name, identifiers and address.
        /// </summary>
        private Partei Partei(XElement? e)
        {
            Partei p = new Partei();
            if (e is null)
            {
                return p;
            }

            p.Name = this.zugriff.Text(e, "ram:Name");
            p.Registernummer = this.zugriff.Text(e, "ram:SpecifiedLegalOrganization/ram:ID");
            p.Handelsname = this.zugriff.Text(e, "ram:SpecifiedLegalOrganization/ram:TradingBusinessName");
            // Each non-blank ram:ID and then each ram:GlobalID becomes an identifier, with its
            // schemeID if present. Blank values are skipped.
            foreach (XElement id in this.zugriff.Elemente(e, "ram:ID"))
            {
                string? wert = Leer(id.Value);
                if (wert is not null)
                {
                    p.Kennungen.Add(new Kennung(wert, id.Attribute("schemeID")?.Value));
                }
            }

            foreach (XElement id in this.zugriff.Elemente(e, "ram:GlobalID"))
            {
                string? wert = Leer(id.Value);
                if (wert is not null)
                {
                    p.Kennungen.Add(new Kennung(wert, id.Attribute("schemeID")?.Value));
                }
            }

            p.Rechtsform = this.zugriff.Text(e, "ram:Description");
            p.Kontakt = this.Kontakt(this.zugriff.Element(e, "ram:DefinedTradeContact"));
            p.Anschrift = this.Anschrift(this.zugriff.Element(e, "ram:PostalTradeAddress"));
            XElement? uri = this.zugriff.Element(e, "ram:URIUniversalCommunication/ram:URIID");
            // The URI element is read directly, so value and scheme are each trimmed by Leer and
            // left null when blank.
            p.ElektronischeAdresse = Leer(uri?.Value);
            p.ElektronischeAdresseSchema = Leer(uri?.Attribute("schemeID")?.Value);
            // Tax registrations are sorted by scheme. The first "VA" value goes to UStIdNr and the
            // first "FC" value to Steuernummer, and later values with the same scheme are dropped
            // by the bare case arms.
            foreach (XElement steuer in this.zugriff.Elemente(e, "ram:SpecifiedTaxRegistration/ram:ID"))
            {
                string? wert = Leer(steuer.Value);
                if (wert is not null)
                {
                    string? schema = steuer.Attribute("schemeID")?.Value;
                    switch (schema)
                    {
                        // The `continue` statements skip the Kennungen.Add below. Only schemes
                        // other than VA and FC, including a missing scheme (null matches no case),
                        // fall through.
                        case "VA" when p.UStIdNr is null:
                            p.UStIdNr = wert;
                            continue;
                        case "VA":
                            continue;
                        case "FC" when p.Steuernummer is null:
                            p.Steuernummer = wert;
                            continue;
                        case "FC":
                            continue;
                    }

                    // For example, a registration with scheme "XY" or with no schemeID ends up
                    // here as a plain identifier.
                    p.Kennungen.Add(new Kennung(wert, schema));
                }
            }

            return p;
        }


        private Kontakt? Kontakt(XElement? c)
        {
            if (c is null)
            {
                return null;
            }

            // Person and department names are joined with ", " and missing ones are left out. For
            // example, only a department "Einkauf" gives "Einkauf", and neither gives "", which is
            // stored as null.
            string namen = string.Join(", ", new[] { this.zugriff.Text(c, "ram:PersonName"), this.zugriff.Text(c, "ram:DepartmentName") }
                .OfType<string>());
            var k = new Kontakt()
            {
                Name = namen.Length > 0 ? namen : null,
                Telefon = this.zugriff.Text(c, "ram:TelephoneUniversalCommunication/ram:CompleteNumber"),
                Email = this.zugriff.Text(c, "ram:EmailURIUniversalCommunication/ram:URIID"),
            };
            // A contact the model reports as empty is returned as null, so the party has no
            // contact object at all.
            return k.IstLeer ? null : k;
        }


        private Anschrift? Anschrift(XElement? a)
        {
            if (a is null)
            {
                return null;
            }

            var ad = new Anschrift()
            {
                Plz = this.zugriff.Text(a, "ram:PostcodeCode"),
                Zeile1 = this.zugriff.Text(a, "ram:LineOne"),
                Zeile2 = this.zugriff.Text(a, "ram:LineTwo"),
                Zeile3 = this.zugriff.Text(a, "ram:LineThree"),
                Ort = this.zugriff.Text(a, "ram:CityName"),
                Land = this.zugriff.Text(a, "ram:CountryID"),
                Region = this.zugriff.Text(a, "ram:CountrySubDivisionName"),
            };
            // As with Kontakt, an address with nothing in it is returned as null rather than as an
            // empty object.
            return ad.IstLeer ? null : ad;
        }


        private void Lieferung(XElement? d)
        {
            if (d is null)
            {
                return;
            }

            var l = new Lieferung();
            XElement? ort = this.zugriff.Element(d, "ram:ShipToTradeParty");
            if (ort is not null)
            {
                l.Name = this.zugriff.Text(ort, "ram:Name");

                // Die Ortsangabe kommt aus ram:ID oder ram:GlobalID.
                XElement? id = this.zugriff.Element(ort, "ram:ID") ?? this.zugriff.Element(ort, "ram:GlobalID");
                // ram:GlobalID is tried only when there is no ram:ID element at all. A ram:ID that
                // exists but is blank leaves Ort null without looking at GlobalID.
                string? wert = Leer(id?.Value);
                if (wert is not null)
                {
                    l.Ort = new Kennung(wert, Leer(id!.Attribute("schemeID")?.Value));
                }

                l.Anschrift = this.Anschrift(this.zugriff.Element(ort, "ram:PostalTradeAddress"));
            }

            l.Datum = this.Datum(this.zugriff.Element(d, "ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime"));
            // The invoice-level delivery date is set from l.Datum whether or not the Lieferung
            // object is attached below.
            this.rechnung.Lieferdatum = l.Datum;
            this.rechnung.Lieferavis = this.zugriff.Text(d, "ram:DespatchAdviceReferencedDocument/ram:IssuerAssignedID");
            this.rechnung.Wareneingang = this.zugriff.Text(d, "ram:ReceivingAdviceReferencedDocument/ram:IssuerAssignedID");
            // The despatch and receiving advice numbers don't count here. A delivery element
            // holding only those leaves Lieferung unset.
            if (l.Name is not null || l.Ort is not null || l.Anschrift is not null || l.Datum.HasValue)
            {
                this.rechnung.Lieferung = l;
            }
        }


        private void Abrechnung(XElement? s)
        {
            if (s is null)
            {
                return;
            }

            this.rechnung.Zahlung.GlaeubigerId = this.zugriff.Text(s, "ram:CreditorReferenceID");
            this.rechnung.Zahlung.Verwendungszweck = this.zugriff.Text(s, "ram:PaymentReference");
            this.rechnung.SteuerWaehrung = this.zugriff.Text(s, "ram:TaxCurrencyCode");
            // Defaults to "EUR" when no currency code is given. This has to happen before
            // Zahlungsbedingungen and Summen, which format discount amounts with it and compare
            // tax totals against it.
            this.rechnung.Waehrung = this.zugriff.Text(s, "ram:InvoiceCurrencyCode") ?? "EUR";
            XElement? zahlungsempfaenger = this.zugriff.Element(s, "ram:PayeeTradeParty");
            if (zahlungsempfaenger is not null)
            {
                this.rechnung.Zahlungsempfaenger = this.Partei(zahlungsempfaenger);
            }

            // Payment means are read before taxes, allowances, terms and totals. Zahlungsarten
            // fills the kinds and accounts that the later steps leave alone.
            this.Zahlungsarten(this.zugriff.Elemente(s, "ram:SpecifiedTradeSettlementPaymentMeans").ToList());
            this.Steuern(s);

            XElement? zeitraum = this.zugriff.Element(s, "ram:BillingSpecifiedPeriod");
            // The billing period element may be missing. Each end of the period is read
            // separately, so either one alone can be set.
            this.rechnung.ZeitraumVon = this.Datum(this.zugriff.Element(zeitraum, "ram:StartDateTime"));
            this.rechnung.ZeitraumBis = this.Datum(this.zugriff.Element(zeitraum, "ram:EndDateTime"));
            foreach (XElement e in this.zugriff.Elemente(s, "ram:SpecifiedTradeAllowanceCharge"))
            {
                this.rechnung.ZuAbschlaege.Add(this.ZuAbschlag(e));
            }

            this.Zahlungsbedingungen(this.zugriff.Elemente(s, "ram:SpecifiedTradePaymentTerms").ToList());
            // Preceding invoices without a number are skipped even if they carry a date.
            foreach (XElement doc in this.zugriff.Elemente(s, "ram:InvoiceReferencedDocument"))
            {
                string? nr = this.zugriff.Text(doc, "ram:IssuerAssignedID");
                DateOnly? datum = this.Datum(this.zugriff.Element(doc, "ram:FormattedIssueDateTime"));
                if (nr is not null)
                {
                    this.rechnung.Vorgaengerrechnungen.Add(new Referenz(nr, datum));
                }
            }

            this.rechnung.Buchungsreferenz = this.zugriff.Text(s, "ram:ReceivableSpecifiedTradeAccountingAccount/ram:ID");
            // The header totals are read last, after the tax currency and invoice currency above
            // are known.
            this.Summen(this.zugriff.Element(s, "ram:SpecifiedTradeSettlementHeaderMonetarySummation"));
        }


        /// <summary>
        /// Walks all payment means. Kind and description come only from the first. Accounts are
        /// collected from every entry, and direct-debit and card data take the first non-null
        /// value.
        /// </summary>
        private void Zahlungsarten(List<XElement> mittel)
        {
            // Art und Beschreibung stammen vom ersten Zahlungsmittel; bei weiteren gelten gleichlautende
            // Angaben als gelesen.
            for (int i = 0; i < mittel.Count; i++)
            {
                XElement z = mittel[i];
                if (i == 0)
                {
                    this.rechnung.Zahlung.ArtCode = this.zugriff.Text(z, "ram:TypeCode");
                    this.rechnung.Zahlung.ArtText = this.zugriff.Text(z, "ram:Information");
                }
                else
                {
                    // The later entries' TypeCode and Information are looked up with plain LINQ to
                    // XML rather than through the accessor, and passed to Markiere only when their
                    // trimmed text equals the first entry's value. A differing value is left
                    // unmarked.
                    XElement? artCode = z.Element(XName.Get("TypeCode", Ram));
                    if (artCode is not null && Leer(artCode.Value) == this.rechnung.Zahlung.ArtCode)
                    {
                        this.zugriff.Markiere(artCode, false);
                    }

                    XElement? artText = z.Element(XName.Get("Information", Ram));
                    if (artText is not null && Leer(artText.Value) == this.rechnung.Zahlung.ArtText)
                    {
                        this.zugriff.Markiere(artText, false);
                    }
                }

                XElement? konto = this.zugriff.Element(z, "ram:PayeePartyCreditorFinancialAccount");
                string? bic = this.zugriff.Text(z, "ram:PayeeSpecifiedCreditorFinancialInstitution/ram:BICID");
                // ProprietaryID is the fallback account number when there is no IBAN.
                string? iban = this.zugriff.Text(konto, "ram:IBANID") ?? this.zugriff.Text(konto, "ram:ProprietaryID");
                if (iban is not null)
                {
                    this.rechnung.Zahlung.Konten.Add(new Bankkonto(iban, this.zugriff.Text(konto, "ram:AccountName"), bic));
                }
                else if (bic is not null)
                {
                    // An account with only a BIC is still kept, with an empty string in the IBAN
                    // slot.
                    this.rechnung.Zahlung.Konten.Add(new Bankkonto(string.Empty, this.zugriff.Text(konto, "ram:AccountName"), bic));
                }

                // ??= keeps the first non-null debtor IBAN across all payment means. The same
                // holds for card number and holder below.
                this.rechnung.Zahlung.Lastschriftkonto ??= this.zugriff.Text(
                    z,
                    "ram:PayerPartyDebtorFinancialAccount/ram:IBANID");
                XElement? karte = this.zugriff.Element(z, "ram:ApplicableTradeSettlementFinancialCard");
                this.rechnung.Zahlung.KartenNummer ??= this.zugriff.Text(karte, "ram:ID");
                this.rechnung.Zahlung.KartenInhaber ??= this.zugriff.Text(karte, "ram:CardholderName");
            }
        }


        private void Zahlungsbedingungen(List<XElement> bedingungen)
        {
            // Descriptions from all payment terms are gathered and later joined with line breaks.
            // Due date and mandate take the first value found, and every discount term that yields
            // text is added.
            List<string> freitexte = [];
            foreach (XElement b in bedingungen)
            {
                freitexte.AddRange(this.zugriff.Texte(b, "ram:Description"));
                this.rechnung.Faelligkeit ??= this.Datum(this.zugriff.Element(b, "ram:DueDateDateTime"));
                this.rechnung.Zahlung.Mandat ??= this.zugriff.Text(b, "ram:DirectDebitMandateID");
                foreach (XElement st in this.zugriff.Elemente(b, "ram:ApplicableTradePaymentDiscountTerms"))
                {
                    string? skonto = this.Skonto(st);
                    if (skonto is not null)
                    {
                        this.rechnung.Zahlung.Skonto.Add(skonto);
                    }
                }
            }

            // With no descriptions anywhere, Bedingungen keeps its model default instead of
            // becoming an empty string.
            if (freitexte.Count > 0)
            {
                this.rechnung.Zahlung.Bedingungen = string.Join("\n", freitexte);
            }
        }


        /// <summary>
        /// Builds one readable discount sentence from a discount term, or returns null when
        /// percent, amount, period and date are all missing. A base amount alone is not enough to
        /// produce text.
        /// </summary>
        private string? Skonto(XElement s)
        {
            decimal? satz = this.zugriff.Dezimal(s, "ram:CalculationPercent");
            decimal? basis = this.zugriff.Dezimal(s, "ram:BasisAmount");
            decimal? betrag = this.zugriff.Dezimal(s, "ram:ActualDiscountAmount");
            decimal? tage = this.zugriff.Dezimal(s, "ram:BasisPeriodMeasure");
            string? einheit = this.zugriff.Text(s, "ram:BasisPeriodMeasure/@unitCode");
            DateOnly? datum = this.Datum(this.zugriff.Element(s, "ram:BasisDateTime"));
            if (satz is null && betrag is null && tage is null && datum is null)
            {
                return null;
            }

            // A percent takes precedence over an amount in the opening words. With neither, the
            // text starts as "Skonto".
            string text = satz.HasValue
                ? Format.Prozent(satz.Value) + " Skonto"
                : betrag.HasValue ? "Skonto " + Format.Betrag(betrag.Value, this.rechnung.Waehrung) : "Skonto";
            if (tage.HasValue)
            {
                // Unit codes MON, WEE and ANN give months, weeks and years. Anything else,
                // including no unit, is treated as days. The singular is chosen only when the
                // value equals exactly 1. For example, 14 with no unit gives "… bei Zahlung
                // innerhalb von 14 Tagen", with the number formatted by Format.Menge.
                string zeitraum = einheit switch
                {
                    "MON" => tage == 1 ? "Monat" : "Monaten",
                    "WEE" => tage == 1 ? "Woche" : "Wochen",
                    "ANN" => tage == 1 ? "Jahr" : "Jahren",
                    _ => tage == 1 ? "Tag" : "Tagen",
                };
                // A period takes precedence: the date clause below is used only when no period is
                // given.
                text += " bei Zahlung innerhalb von " + Format.Menge(tage.Value) + " " + zeitraum;
            }
            else if (datum.HasValue)
            {
                text += " bei Zahlung bis " + Format.Datum(datum.Value);
            }

            if (basis.HasValue)
            {
                text += " auf " + Format.Betrag(basis.Value, this.rechnung.Waehrung);
            }

            // When both percent and amount exist, the percent leads the text and the amount is
            // added in brackets at the end.
            if (satz.HasValue && betrag.HasValue)
            {
                text += " (" + Format.Betrag(betrag.Value, this.rechnung.Waehrung) + ")";
            }

            return text;
        }


        /// <summary>
        /// Every ApplicableTradeTax element becomes one tax line. A missing amount or basis becomes
        /// 0, and a missing category becomes "S".
        /// </summary>
        private void Steuern(XElement s)
        {
            foreach (XElement st in this.zugriff.Elemente(s, "ram:ApplicableTradeTax"))
            {
                // The return value is dropped. The call only makes the tax type code count as
                // read, as with the line status in Position.
                this.zugriff.Text(st, "ram:TypeCode");
                Steuerzeile z = new Steuerzeile()
                {
                    Betrag = this.zugriff.Dezimal(st, "ram:CalculatedAmount") ?? 0m,
                    Basis = this.zugriff.Dezimal(st, "ram:BasisAmount") ?? 0m,
                    Kategorie = this.zugriff.Text(st, "ram:CategoryCode") ?? "S",
                    Satz = this.zugriff.Dezimal(st, "ram:RateApplicablePercent"),
                    Befreiungsgrund = this.zugriff.Text(st, "ram:ExemptionReason"),
                    BefreiungsCode = this.zugriff.Text(st, "ram:ExemptionReasonCode"),
                };
                this.rechnung.Steuern.Add(z);

                // Steuerzeitpunkt und dessen Code gelten für die ganze Rechnung; maßgeblich ist die erste Angabe.
                string? zeitpunktCode = this.zugriff.Text(st, "ram:DueDateTypeCode");
                DateOnly? zeitpunkt = this.Datum(this.zugriff.Element(st, "ram:TaxPointDate"));
                // The first tax line that carries a due-date code or a tax point date sets it for
                // the whole invoice. Later lines can't overwrite it.
                this.rechnung.SteuerzeitpunktCode ??= zeitpunktCode;
                this.rechnung.Steuerzeitpunkt ??= zeitpunkt;
            }
        }


        /// <summary>
        /// Reads the header totals. m may be null when the summation element is missing, in which
        /// case all totals are looked up against a null element.
        /// </summary>
        private void Summen(XElement? m)
        {
            Summen z = this.rechnung.Summen;
            z.Positionen = this.zugriff.Dezimal(m, "ram:LineTotalAmount");
            z.Abschlaege = this.zugriff.Dezimal(m, "ram:AllowanceTotalAmount");
            z.Zuschlaege = this.zugriff.Dezimal(m, "ram:ChargeTotalAmount");
            z.Netto = this.zugriff.Dezimal(m, "ram:TaxBasisTotalAmount");
            // TaxTotalAmount may appear more than once. It is parsed by hand so the currencyID
            // attribute can decide which total each element feeds, and a value that isn't a number
            // is reported and skipped.
            foreach (XElement el in this.zugriff.Elemente(m, "ram:TaxTotalAmount"))
            {
                if (!decimal.TryParse(el.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal wert))
                {
                    this.zugriff.Meldungen.Add($"Ungültige Zahl „{el.Value.Trim()}“ in ram:TaxTotalAmount.");
                }
                else
                {
                    string? waehrung = Leer(el.Attribute("currencyID")?.Value);

                    // A value counts as tax-currency tax only when a tax currency is set, matches
                    // the attribute, and differs from the invoice currency. For example, with EUR
                    // invoice currency and USD tax currency, an element marked USD fills
                    // SteuerInSteuerwaehrung and one marked EUR fills Steuer. Without a tax
                    // currency, every element goes to Steuer and the first one wins.
                    if (this.rechnung.SteuerWaehrung is not null && waehrung == this.rechnung.SteuerWaehrung && waehrung != this.rechnung.Waehrung)
                    {
                        z.SteuerInSteuerwaehrung ??= wert;
                    }
                    else
                    {
                        z.Steuer ??= wert;
                    }
                }
            }

            z.Rundung = this.zugriff.Dezimal(m, "ram:RoundingAmount");
            z.Brutto = this.zugriff.Dezimal(m, "ram:GrandTotalAmount");
            z.Vorauszahlung = this.zugriff.Dezimal(m, "ram:TotalPrepaidAmount");
            z.Zahlbetrag = this.zugriff.Dezimal(m, "ram:DuePayableAmount");
        }


        private ZuAbschlag ZuAbschlag(XElement e)
        {
            // The entry counts as a charge only when the indicator text is "true", in any letter
            // case. Any other value, or no indicator, makes it an allowance. A missing amount
            // becomes 0.
            ZuAbschlag z = new ZuAbschlag()
            {
                IstZuschlag = string.Equals(
                    this.zugriff.Text(e, "ram:ChargeIndicator/udt:Indicator"),
                    "true",
                    StringComparison.OrdinalIgnoreCase),
                Prozent = this.zugriff.Dezimal(e, "ram:CalculationPercent"),
                Basis = this.zugriff.Dezimal(e, "ram:BasisAmount"),
                Betrag = this.zugriff.Dezimal(e, "ram:ActualAmount") ?? 0m,
                GrundCode = this.zugriff.Text(e, "ram:ReasonCode"),
                Grund = this.zugriff.Text(e, "ram:Reason"),
            };
            XElement? st = this.zugriff.Element(e, "ram:CategoryTradeTax");
            if (st is not null)
            {
                // The return value is dropped, so the tax type is only marked as read.
                this.zugriff.Text(st, "ram:TypeCode");
                z.SteuerKategorie = this.zugriff.Text(st, "ram:CategoryCode");
                z.SteuerSatz = this.zugriff.Dezimal(st, "ram:RateApplicablePercent");
            }

            return z;
        }


        /// <summary>
        /// Adds every line item to the invoice, either at top level or under its parent line, in
        /// document order.
        /// </summary>
        private void Positionen(List<XElement> zeilen)
        {
            var alle = new List<(Position Position, string? Eltern)>();
            foreach (XElement e in zeilen)
            {
                alle.Add(this.Position(e));
            }

            // Unterpositionen werden ihrer Hauptposition zugeordnet. Ein Verweis, der einen Zyklus bilden
            // würde, wird nicht eingehängt; die Position bleibt eigenständig, damit keine verloren geht.
            Dictionary<string, Position> verzeichnis = new(StringComparer.Ordinal);
            Dictionary<string, string?> elternVon = new(StringComparer.Ordinal);
            // The first pass registers every line ID before any linking, so a child may appear
            // before its parent in the document. For duplicate IDs only the first position is
            // registered and later ones keep no parent entry.
            foreach ((Position Position, string? Eltern) element in alle)
            {
                (Position position, string? eltern) = element;
                if (verzeichnis.TryAdd(position.Id, position))
                {
                    elternVon[position.Id] = eltern;
                }
            }

            // A line is attached only when its parent ID is known, is not the line itself, and
            // attaching would not close a loop. Otherwise the line goes to the top level. For
            // example, if A names B as parent and B names A, both checks find the loop and both
            // lines stay at the top level.
            foreach ((Position position, string? eltern) in alle)
            {
                if (eltern is not null && verzeichnis.TryGetValue(eltern, out Position? vater)
                    && !ReferenceEquals(vater, position) && !FuehrtZurueck(eltern, position.Id, elternVon))
                {
                    vater.Unterpositionen.Add(position);
                }
                else
                {
                    this.rechnung.Positionen.Add(position);
                }
            }
        }

        // Läuft die Kette der Eltern-Kennungen von „start“ aus bis zu „ziel“ zurück?
        // Dann entstünde beim Einhängen ein Zyklus.
        private static bool FuehrtZurueck(string? start, string ziel, Dictionary<string, string?> elternVon)
        {
            // Follows the parent chain upward from start and reports true if it reaches ziel.
            string? aktuell = start;
            // The step limit of one more than the number of registered IDs stops the walk on a
            // loop that doesn't pass through ziel. A parent ID that isn't registered makes
            // TryGetValue set aktuell to null and end the loop.
            for (int sicherung = 0; sicherung <= elternVon.Count && aktuell is not null; sicherung++)
            {
                if (aktuell == ziel)
                {
                    return true;
                }

                elternVon.TryGetValue(aktuell, out aktuell);
            }

            return false;
        }


        /// <summary>
        /// Reads one line item and returns it together with its parent line ID. The linking happens
        /// later in Positionen.
        /// </summary>
        private (Position Position, string? Eltern) Position(XElement e)
        {
            Position p = new Position();
            XElement? doc = this.zugriff.Element(e, "ram:AssociatedDocumentLineDocument");
            // A line without LineID gets the empty string as its ID, so it still has a key in
            // Positionen.
            p.Id = this.zugriff.Text(doc, "ram:LineID") ?? string.Empty;
            string? eltern = this.zugriff.Text(doc, "ram:ParentLineID");

            // Der Positionsstatus hat im Datenmodell keine Entsprechung; er gilt nur als gelesen.
            this.zugriff.Text(doc, "ram:LineStatusCode");
            this.zugriff.Text(doc, "ram:LineStatusReasonCode");
            // Each note's Content elements are joined with line breaks and empty notes are
            // dropped. The remaining notes are joined again with line breaks, or the field is left
            // null when none remain.
            List<string> notizen = this.zugriff.Elemente(doc, "ram:IncludedNote")
                .Select(n => string.Join("\n", this.zugriff.Texte(n, "ram:Content")))
                .Where(t => t.Length > 0).ToList();
            p.Notiz = notizen.Count > 0 ? string.Join("\n", notizen) : null;
            // Product, price, delivery and settlement parts are each read by their own method.
            // Each method is passed the possibly missing sub-element.
            this.Produkt(p, this.zugriff.Element(e, "ram:SpecifiedTradeProduct"));
            this.Preise(p, this.zugriff.Element(e, "ram:SpecifiedLineTradeAgreement"));
            this.Lieferangaben(p, this.zugriff.Element(e, "ram:SpecifiedLineTradeDelivery"));
            this.Positionsabrechnung(p, this.zugriff.Element(e, "ram:SpecifiedLineTradeSettlement"));
            return (p, eltern);
        }


        private void Produkt(Position p, XElement? prod)
        {
            XElement? global = this.zugriff.Element(prod, "ram:GlobalID");
            // Only a non-blank GlobalID becomes the standard identifier, and its scheme is trimmed
            // as well.
            string? wert = Leer(global?.Value);
            if (wert is not null)
            {
                p.Standardkennung = new Kennung(wert, Leer(global!.Attribute("schemeID")?.Value));
            }

            p.ArtikelnrVerkaeufer = this.zugriff.Text(prod, "ram:SellerAssignedID");
            p.ArtikelnrKaeufer = this.zugriff.Text(prod, "ram:BuyerAssignedID");
            p.Bezeichnung = this.zugriff.Text(prod, "ram:Name");
            p.Beschreibung = this.zugriff.Text(prod, "ram:Description");
            foreach (XElement mk in this.zugriff.Elemente(prod, "ram:ApplicableProductCharacteristic"))
            {
                string? name = this.zugriff.Text(mk, "ram:Description");
                string? merkmalWert = this.zugriff.Text(mk, "ram:Value");
                // A characteristic is kept when it has a name or a value. The missing half is
                // stored as an empty string.
                if (name is not null || merkmalWert is not null)
                {
                    p.Merkmale.Add(new Merkmal(name ?? string.Empty, merkmalWert ?? string.Empty));
                }
            }

            // Classification codes keep their listID as scheme. Blank codes are skipped.
            foreach (XElement k in this.zugriff.Elemente(prod, "ram:DesignatedProductClassification/ram:ClassCode"))
            {
                string? klasse = Leer(k.Value);
                if (klasse is not null)
                {
                    p.Klassifizierungen.Add(new Kennung(klasse, Leer(k.Attribute("listID")?.Value)));
                }
            }

            p.Herkunftsland = this.zugriff.Text(prod, "ram:OriginTradeCountry/ram:ID");
            foreach (XElement inst in this.zugriff.Elemente(prod, "ram:IndividualTradeProductInstance"))
            {
                // Every serial or batch number of every product instance becomes its own extra
                // entry. Seller serial IDs and supplier serial IDs share the label "Seriennummer".
                foreach ((string name, string bezeichnung) in new[]
                {
                    ("ram:SerialID", "Seriennummer"), ("ram:SupplierAssignedSerialID", "Seriennummer"),
                    ("ram:BuyerAssignedSerialID", "Seriennummer (Käufer)"), ("ram:BatchID", "Chargennummer"),
                })
                {
                    foreach (string w in this.zugriff.Texte(inst, name))
                    {
                        p.Zusatzangaben.Add(new Merkmal(bezeichnung, w));
                    }
                }
            }

            foreach (XElement inh in this.zugriff.Elemente(prod, "ram:IncludedReferencedProduct"))
            {
                List<string> teile = [];
                string? name = this.zugriff.Text(inh, "ram:Name");
                if (name is not null)
                {
                    teile.Add(name);
                }

                // The article number prefers the seller's ID over the buyer's. The buyer number is
                // listed separately only when it differs. For example, seller "A1" and buyer "B2"
                // give "Käufer-Nr. B2, Art.-Nr. A1", while buyer "B2" alone gives just "Art.-Nr.
                // B2".
                string? kennung = this.zugriff.Text(inh, "ram:SellerAssignedID") ?? this.zugriff.Text(inh, "ram:BuyerAssignedID");
                string? id = this.zugriff.Text(inh, "ram:GlobalID");
                string? kaeuferid = this.zugriff.Text(inh, "ram:BuyerAssignedID");
                if (kaeuferid is not null && kennung != kaeuferid)
                {
                    teile.Add("Käufer-Nr. " + kaeuferid);
                }

                if (kennung is not null)
                {
                    teile.Add("Art.-Nr. " + kennung);
                }

                if (id is not null)
                {
                    teile.Add("ID " + id);
                }

                decimal? menge = this.zugriff.Dezimal(inh, "ram:UnitQuantity");
                if (menge is not null)
                {
                    string? einheit = this.zugriff.Text(inh, "ram:UnitQuantity/@unitCode");
                    teile.Add("Menge " + Format.Menge(menge.Value) + (einheit is null ? string.Empty : " " + einheit));
                }

                // The description of the included product is only marked as read and is not part
                // of the text.
                this.zugriff.Text(inh, "ram:Description");
                // An included product with none of the listed parts adds no entry.
                if (teile.Count > 0)
                {
                    p.Zusatzangaben.Add(new Merkmal("Enthaltenes Produkt", string.Join(", ", teile)));
                }
            }
        }


        /// <summary>
        /// Reads the line prices. The net price defaults to 0 when missing, and basis quantity and
        /// unit fall back from the net price to the gross price.
        /// </summary>
        private void Preise(Position p, XElement? a)
        {
            XElement? brutto = this.zugriff.Element(a, "ram:GrossPriceProductTradePrice");
            XElement? netto = this.zugriff.Element(a, "ram:NetPriceProductTradePrice");
            p.Bruttopreis = this.zugriff.Dezimal(brutto, "ram:ChargeAmount");
            decimal? bruttoBasis = this.zugriff.Dezimal(brutto, "ram:BasisQuantity");
            string? bruttoEinheit = this.zugriff.Text(brutto, "ram:BasisQuantity/@unitCode");

            // Die Zu- und Abschläge am Bruttopreis ergeben zusammen den Preisnachlass.
            decimal? rabatt = null;
            // All ActualAmount values on the gross price are added as they stand. The charge
            // indicator is read but doesn't enter the sum. Without any amount the discount stays
            // null rather than 0.
            foreach (XElement ac in this.zugriff.Elemente(brutto, "ram:AppliedTradeAllowanceCharge"))
            {
                this.zugriff.Text(ac, "ram:ChargeIndicator/udt:Indicator");
                decimal? wert = this.zugriff.Dezimal(ac, "ram:ActualAmount");
                if (wert is not null)
                {
                    rabatt = (rabatt ?? 0m) + wert.Value;
                }
            }

            p.Preisnachlass = rabatt;
            p.Preis = this.zugriff.Dezimal(netto, "ram:ChargeAmount") ?? 0m;
            p.Basismenge = this.zugriff.Dezimal(netto, "ram:BasisQuantity") ?? bruttoBasis;
            p.BasismengeEinheit = this.zugriff.Text(netto, "ram:BasisQuantity/@unitCode") ?? bruttoEinheit;
            p.Bestellposition = this.zugriff.Text(a, "ram:BuyerOrderReferencedDocument/ram:LineID");
        }


        private void Lieferangaben(Position p, XElement? d)
        {
            // A missing billed quantity becomes 0. The unit stays null.
            p.Menge = this.zugriff.Dezimal(d, "ram:BilledQuantity") ?? 0m;
            p.Einheit = this.zugriff.Text(d, "ram:BilledQuantity/@unitCode");
            // Each line-level party that yields any text becomes one labeled extra entry.
            foreach ((string name, string bezeichnung) in new[]
            {
                ("ram:ShipToTradeParty", "Lieferung an"), ("ram:UltimateShipToTradeParty", "Endempfänger"),
                ("ram:ShipFromTradeParty", "Versand von"),
            })
            {
                string? ort = this.ParteiText(this.zugriff.Element(d, name));
                if (ort is not null)
                {
                    p.Zusatzangaben.Add(new Merkmal(bezeichnung, ort));
                }
            }

            // The line delivery date is kept only as a formatted text entry, not as a date field.
            var datum = this.Datum(
                this.zugriff.Element(d, "ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime"));
            if (datum.HasValue)
            {
                p.Zusatzangaben.Add(new Merkmal("Lieferdatum", Format.Datum(datum.Value)));
            }

            foreach ((string name, string bezeichnung) in new[]
            {
                (
                    "ram:DespatchAdviceReferencedDocument/ram:IssuerAssignedID",
                    "Lieferavis"), ("ram:ReceivingAdviceReferencedDocument/ram:IssuerAssignedID", "Wareneingangsmeldung"),
                ("ram:DeliveryNoteReferencedDocument/ram:IssuerAssignedID", "Lieferschein"),
            })
            {
                string? wert = this.zugriff.Text(d, name);
                if (wert is not null)
                {
                    p.Zusatzangaben.Add(new Merkmal(bezeichnung, wert));
                }
            }
        }


        /// <summary>
        /// Flattens a party into one comma-separated line: the name, every identifier value, the
        /// address lines, postcode and city joined by a space, and the country. Returns null when
        /// none of these is present or the element is missing.
        /// </summary>
        private string? ParteiText(XElement? e)
        {
            if (e is null)
            {
                return null;
            }

            // Goes through Partei so the party's child elements are read and marked the same way
            // as for header parties. Only the fields used below reach the text.
            Partei partei = this.Partei(e);
            List<string> teile = [];
            if (partei.Name is not null)
            {
                teile.Add(partei.Name);
            }

            foreach (Kennung k in partei.Kennungen)
            {
                teile.Add(k.Wert);
            }

            Anschrift? a = partei.Anschrift;
            if (a is not null)
            {
                // Blank address lines are already null and are dropped by OfType.
                teile.AddRange(new[] { a.Zeile1, a.Zeile2, a.Zeile3 }.OfType<string>());
                string ortszeile = string.Join(" ", new[] { a.Plz, a.Ort }.OfType<string>());
                if (ortszeile.Length > 0)
                {
                    teile.Add(ortszeile);
                }

                if (a.Land is not null)
                {
                    teile.Add(a.Land);
                }
            }

            return teile.Count > 0 ? string.Join(", ", teile) : null;
        }


        private void Positionsabrechnung(Position p, XElement? s)
        {
            // The line tax category defaults to "S" when missing. Exemption reason and code are
            // kept only as extra text entries.
            XElement? st = this.zugriff.Element(s, "ram:ApplicableTradeTax");
            this.zugriff.Text(st, "ram:TypeCode");
            p.SteuerKategorie = this.zugriff.Text(st, "ram:CategoryCode") ?? "S";
            p.SteuerSatz = this.zugriff.Dezimal(st, "ram:RateApplicablePercent");
            string? grund = this.zugriff.Text(st, "ram:ExemptionReason");
            if (grund is not null)
            {
                p.Zusatzangaben.Add(new Merkmal("Steuerbefreiungsgrund", grund));
            }

            string? code = this.zugriff.Text(st, "ram:ExemptionReasonCode");
            if (code is not null)
            {
                p.Zusatzangaben.Add(new Merkmal("Steuerbefreiungscode", code));
            }

            XElement? zeitraum = this.zugriff.Element(s, "ram:BillingSpecifiedPeriod");
            p.ZeitraumVon = this.Datum(this.zugriff.Element(zeitraum, "ram:StartDateTime"));
            p.ZeitraumBis = this.Datum(this.zugriff.Element(zeitraum, "ram:EndDateTime"));
            // Line allowances and charges go through the same ZuAbschlag mapping as the header
            // ones.
            foreach (XElement e in this.zugriff.Elemente(s, "ram:SpecifiedTradeAllowanceCharge"))
            {
                p.ZuAbschlaege.Add(this.ZuAbschlag(e));
            }

            // Logistics service charges are turned into charges: always IstZuschlag, amount 0 when
            // missing, and the description as the reason.
            foreach (XElement e in this.zugriff.Elemente(s, "ram:SpecifiedLogisticsServiceCharge"))
            {
                var zuschlag = new ZuAbschlag()
                {
                    IstZuschlag = true, Betrag = this.zugriff.Dezimal(e, "ram:AppliedAmount") ?? 0m,
                    Grund = this.zugriff.Text(e, "ram:Description")
                };
                XElement? el = this.zugriff.Element(e, "ram:AppliedTradeTax");
                this.zugriff.Text(el, "ram:TypeCode");
                zuschlag.SteuerKategorie = this.zugriff.Text(el, "ram:CategoryCode");
                zuschlag.SteuerSatz = this.zugriff.Dezimal(el, "ram:RateApplicablePercent");
                p.ZuAbschlaege.Add(zuschlag);
            }

            // A missing line total becomes 0.
            p.Betrag = this.zugriff.Dezimal(s, "ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount") ?? 0m;
            foreach (XElement v in this.zugriff.Elemente(s, "ram:AdditionalReferencedDocument"))
            {
                // The first type-130 reference with an ID sets the object identifier. Other type
                // codes are ignored.
                if (this.zugriff.Text(v, "ram:TypeCode") == "130" && p.Objektkennung is null)
                {
                    p.Objektkennung = this.Objektkennung(v);
                }
            }

            p.Kontierung = this.zugriff.Text(s, "ram:ReceivableSpecifiedTradeAccountingAccount/ram:ID");
            // The line's invoicee party is kept only as flattened text under "Rechnungsempfänger".
            string? endempfaenger = this.ParteiText(this.zugriff.Element(s, "ram:InvoiceeTradeParty"));
            if (endempfaenger is not null)
            {
                p.Zusatzangaben.Add(new Merkmal("Rechnungsempfänger", endempfaenger));
            }
        }


        // Liest ein Datum im Format 102 (yyyyMMdd); ein Datum in einem anderen Format wird nicht übernommen,
        // sondern als Leserhinweis vermerkt.
        private DateOnly? Datum(XElement? container)
        {
            // A missing container, a missing string child, or a blank value all give null without
            // a hint. Only a present value that can't be used adds a hint.
            if (container is null)
            {
                return null;
            }

            // The child is matched by local name only, so both DateTimeString and DateString are
            // accepted in any namespace.
            XElement? f = container.Elements().FirstOrDefault(
                x => x.Name.LocalName is "DateTimeString" or "DateString");
            if (f is null)
            {
                return null;
            }

            // The string child is marked here because it is taken from the tree directly rather
            // than through the accessor.
            this.zugriff.Markiere(f, false);
            string? wert = Leer(f.Value);
            if (wert is null)
            {
                return null;
            }

            // Only the format code "102" with an eight-digit yyyyMMdd value is accepted. An
            // impossible day or month under "102", or any other format code, falls through to the
            // hint.
            if (Leer(f.Attribute("format")?.Value) == "102"
                && DateOnly.TryParseExact(wert, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly datum))
            {
                return datum;
            }

            // This hint goes straight into the invoice, ahead of the accessor messages that Lies
            // appends at the end.
            this.rechnung.LeserHinweise.Add($"Datum im unbekannten Format: {wert}");
            return null;
        }


        private static string? Leer(string? s)
        {
            // Trims the value and turns null, empty or whitespace-only text into null. Callers can
            // then treat "no value" with one check.
            string? t = s?.Trim();
            return string.IsNullOrEmpty(t) ? null : t;
        }
    }
}
