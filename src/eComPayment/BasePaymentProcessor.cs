/*
 * Runs a card or external payment for a sales order. processSalesOrderPayment stores the order,
 * settings and payment info in fields; setupPaymentProcessing totals the lines, detects recurring
 * items and resolves a request template into a post body; doPaymentProcessing posts it; and the
 * subclass's handlePaymentProcessingResponse reads the reply. Each recurring entry collected along
 * the way then goes through setupRecurringPayment, doRecurringPayment and
 * handleRecurringPaymentResponse, whose base versions throw NotSupportedException. Subclasses plug
 * in through templates, URLs and hook methods, and every step reads the fields set at the start of
 * the public call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;

using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Logging;
using Swaf.Security;

namespace eComPayment
{
	public abstract class BasePaymentProcessor : IPaymentProcessor
	{
		#region Constructors and Instance Members

		/// <summary>
		/// m_salesOrder, m_settings and m_paymentInfo are reassigned by each public entry point and
		/// read by all later steps and helpers.
		/// </summary>
		protected Swaf.IApplication m_app;
		protected IBizObj m_salesOrder;
		protected IBizObj m_settings;
		protected IBizObj m_paymentInfo;

		/// <summary>
		/// Matches any character other than letters, digits and underscore, so spaces and dashes
		/// are stripped from card numbers.
		/// </summary>
		protected static Regex s_invalidCardNumberValues = new Regex(@"\W");
		/// <summary>
		/// Case-insensitively matches the credential and card fields up to the next &amp;.
		/// maskLogContent keeps the name and replaces the value, so PWD=abc&amp;X=1 becomes
		/// PWD=****&amp;X=1.
		/// </summary>
		protected static Regex s_sensitiveLogValues = new Regex( @"(?i)\b(PWD|SIGNATURE|ACCT|CVV2)=[^&]*" );
		#endregion


		#region IPaymentProcessor Members
		public BasePaymentProcessor( Swaf.IApplication app )
		{
			m_app = app;
		}


		public virtual bool IsExternalProcessing { get { return false; } }


		/// <summary>
		/// Returns null when setupPaymentProcessing does. Otherwise the results carry the gross
		/// amount, the subclass's details under paymentResults.details and the payment info under
		/// paymentType. Settings are taken from the payment info's companyConfiguration field.
		/// </summary>
		public virtual Swaf.BizObj.IBizObj processSalesOrderPayment( Swaf.BizObj.IBizObj salesOrder, Swaf.BizObj.IBizObj paymentInfo )
		{
			m_salesOrder = salesOrder;
			m_settings = (IBizObj)paymentInfo[ "companyConfiguration" ];
			m_paymentInfo = paymentInfo;

			string postBodyContent;
			IBizObj paymentResults = setupPaymentProcessing( out postBodyContent );
			if ( paymentResults != null )
			{
				string paymentResultsInfo = doPaymentProcessing( paymentResults, postBodyContent );

				IBizObj paymentDetails = this.handlePaymentProcessingResponse( paymentResults, paymentResultsInfo );
				paymentResults[ "paymentResults.details" ] = paymentDetails;

				// Entries are created only for recurring order lines; with none, the loop does
				// nothing and no recurring hook is called.
				IBizObjList recurPayments = (IBizObjList)paymentResults[ "recurPayments" ];
				foreach ( IBizObj recurPayment in recurPayments )
				{
					postBodyContent = setupRecurringPayment( recurPayment );

					string postResultsContent = doRecurringPayment( recurPayment, postBodyContent );

					IBizObj reccurPaymentDetails = this.handleRecurringPaymentResponse( recurPayment, postResultsContent );
				}

				paymentResults[ "paymentType" ] = paymentInfo;
			}

			return paymentResults;
		}
		

		/// <summary>
		/// Used when the customer comes back from an external processor. Settings and payment info
		/// are read back from paymentType in the control info, and the protected overload supplies
		/// paymentResults.details, which is null in the base class.
		/// </summary>
		public virtual Swaf.BizObj.IBizObj completeExternalPayment( Swaf.BizObj.IBizObj salesOrder, Swaf.BizObj.IBizObj paymentControlInfo )
		{
			m_salesOrder = salesOrder;
			m_settings = (IBizObj)paymentControlInfo[ "paymentType.companyConfiguration" ];
			m_paymentInfo = (IBizObj)paymentControlInfo[ "paymentType" ];

			IBizObj paymentDetails = completeExternalPayment( paymentControlInfo );
			paymentControlInfo[ "paymentResults.details" ] = paymentDetails;

			return paymentControlInfo;
		}
		#endregion

		public virtual string getExternalConfigurationUrl( Swaf.BizObj.IBizObj processorInfo )
		{
			return null;
		}


		#region Processor Specific Overrides
		protected virtual IBizObj completeExternalPayment( IBizObj paymentControlInfo )
		{
			return null;
		}


		/// <summary>
		/// Builds the return and cancel URLs from the session's first request URI: its scheme, host
		/// and any non-default port, followed by the company's sitePath unless the session says a
		/// company URL is in use.
		/// </summary>
		protected virtual void setupExternalReturnUrls( FlexiMap info )
		{
			Uri firstUri = (Uri) m_app.sessionData[ "firstUrl" ];
			string siteUrl = firstUri.Host;
			if ( !firstUri.IsDefaultPort ) siteUrl += ":" + firstUri.Port;

			// A missing or non-bool usingCompanyUrl counts as false, so the sitePath is appended.
			if ( !( m_app.sessionData[ "usingCompanyUrl" ] is bool ) || !(bool) m_app.sessionData[ "usingCompanyUrl" ] )
			{
				siteUrl += "/" + ActiveCompany[ "settings.sitePath" ];
			}
			// Trimming removes the trailing slash left by an empty sitePath before /std/ is
			// appended.
			siteUrl = siteUrl.TrimEnd( '/' );

			info[ "returnUrl" ] = String.Format( "{1}://{0}/std/AfterExternalCheckoutPaymentInfo.aspx", siteUrl, firstUri.Scheme );
			info[ "cancelUrl" ] = String.Format( "{1}://{0}/std/AfterExternalCheckoutPaymentInfo.aspx?paymentCancel=true", siteUrl, firstUri.Scheme );
		}
		/// <summary>
		/// Returns the results object and, through postBodyContent, the resolved request body. The
		/// net total sums each one-time line's total plus, for recurring lines, the first
		/// installment times quantity; the gross total adds shipping and taxes.
		/// </summary>
		protected virtual IBizObj setupPaymentProcessing( out string postBodyContent )
		{
			if ( m_paymentInfo.containsField( "paymentInfo.cardNumber" ) )
			{
				// remove all non-word characters
				string cardNumber = ( string )m_paymentInfo[ "paymentInfo.cardNumber" ];
				cardNumber = s_invalidCardNumberValues.Replace( cardNumber, "" );
				// Writing the cleaned number back means later steps, including processPaymentInfo
				// and setupStandardCCInfoIntoResults, see it without separators.
				m_paymentInfo[ "paymentInfo.cardNumber" ] = cardNumber;
			}

			FlexiMap info = new FlexiMap();
			info[ "salesOrder" ] = m_salesOrder;
			info[ "paymentInfo" ] = m_paymentInfo[ "paymentInfo" ];
			info[ "settings" ] = m_settings;
			info[ "dateTime" ] = new DateFormattingNode( DateTime.UtcNow );

			// Only processors reporting IsExternalProcessing need return URLs; building them reads
			// session data and the active company.
			if ( IsExternalProcessing ) setupExternalReturnUrls( info );

			IBizObj paymentResults = createPaymentProcessingResultsBizObj();

			decimal totalCost = 0.0M;
			int index = 0;
			int recurIndex = 0;
			List<FlexiMap> lineUpdateDetails = null;
			// The list stays null when ProcessLineItemDetails is false; every use below checks the
			// same flag.
			if ( this.ProcessLineItemDetails ) lineUpdateDetails = new List<FlexiMap>();

			// setup line information (this may be used to provide the processor more detail)
			foreach ( IBizObj lineItem in (IBizObjList)m_salesOrder[ "items" ] )
			{
				FlexiMap lineUpdateDetail = null;
				if ( this.ProcessLineItemDetails )
				{
					lineUpdateDetails.Add( lineUpdateDetail = new FlexiMap() );
				}

				string productPartId = ( string )lineItem[ "calculatedProductPartId" ];
				// Matches a tag such as [P12M] in the part id: M or P, a count, then a period
				// letter D, W, S, M or Y. Ids without a tag are billed once in full.
				Regex regex = new Regex( @"\[(?'priceType'[MP])(?'freq'\d+)(?'period'[DWSMY])\]", RegexOptions.IgnoreCase );
				Match results = regex.Match( productPartId );

				if ( results.Success )
				{
					paymentResults[ "hasRecurring" ] = true;

					string frequency = results.Groups[ "freq" ].Value;
					string baseperiod = results.Groups[ "period" ].Value;

					decimal total = ( decimal )lineItem[ "price" ];
					decimal paymentAmount = total;
					// P splits the price over the count, so price 120 with [P12M] gives 10 per
					// payment; M keeps the full price as each payment.
					if ( String.Equals( results.Groups[ "priceType" ].Value, "P", StringComparison.OrdinalIgnoreCase ) )
					{
						paymentAmount /= int.Parse( frequency );
					}

					string period = null;
					string recurPeriod = null;
					string description = null;
					// The first payment is charged now, so the number of later payments is one
					// less than the count. For S it is then halved by integer division, so [P12S]
					// gives 11 / 2 = 5.
					int recurCount = int.Parse( frequency ) - 1;
					string recurEffectiveDate = null;
					switch ( baseperiod.ToUpperInvariant() )
					{
						case "D":
							period = recurPeriod = "day";
							description = "Day";
							recurEffectiveDate = DateTime.UtcNow.AddDays( 1.0D ).ToString( "u" );
							break;
						case "W":
							recurEffectiveDate = DateTime.UtcNow.AddDays( 7.0D ).ToString( "u" );
							period = recurPeriod = "week";
							description = "Week";
							break;
						case "S":
							recurEffectiveDate = DateTime.UtcNow.AddDays( 14.0D ).ToString( "u" );
							period = "semimonth";
							recurPeriod = "month";
							description = "Semimonth";
							recurCount /= 2;
							break;
						case "M":
							recurEffectiveDate = DateTime.UtcNow.AddMonths( 1 ).ToString( "u" );
							period = recurPeriod = "month";
							description = "Month";
							break;
						case "Y":
							recurEffectiveDate = DateTime.UtcNow.AddYears( 1 ).ToString( "u" );
							period = recurPeriod = "year";
							description = "Year";
							break;
					}

					// Only the first installment of each unit enters today's total, so 10.00 with
					// quantity 2 adds 20.00.
					totalCost += paymentAmount * (int)lineItem[ "quantity" ];

					paymentResults[ "hasFullPay" ] = true;
					if ( this.ProcessLineItemDetails )
					{
						lineUpdateDetail[ "name" ] = String.Format( "First Payment of {0}", lineItem[ "product.title" ] );
						lineUpdateDetail[ "amount" ] = paymentAmount.ToString( "F" );
						lineUpdateDetail[ "quantity" ] = lineItem[ "quantity" ];
						lineUpdateDetail[ "index" ] = index;
					}
					// index numbers the line maps 0, 1, 2 for $index$ in the line template and
					// advances once per order line, recurring or not.
					++index;

					// create a recurring entry for each quantity
					for ( int idx = 0; idx < ( int )lineItem[ "quantity" ]; ++idx )
					{
						IBizObj recurPayment = ( ( IBizObjList )paymentResults[ "recurPayments" ] ).insertNew();
						recurPayment[ "period" ] = description;
						recurPayment[ "frequency" ] = int.Parse( frequency );
						recurPayment[ "frequencyAmount" ] = paymentAmount;
						recurPayment[ "firstRecurringDate" ] = recurEffectiveDate;
						recurPayment[ "orderItemId" ] = lineItem[ "id" ];

						string desc;
						if ( String.Equals( results.Groups[ "priceType" ].Value, "P", StringComparison.OrdinalIgnoreCase ) )
						{
							desc = String.Format( "{0} - {1} per {2} for {3} more {4}s", lineItem[ "product.title" ], paymentAmount.ToString( "F" ), period, recurCount, recurPeriod );
						}
						else
						{
							desc = String.Format( "{0} - {1} per {2}", lineItem[ "product.title" ], paymentAmount.ToString( "F" ), period );
						}
						if ( this.ProcessLineItemDetails )
						{
							lineUpdateDetail[ "description" ] = desc;
						}
						recurPayment[ "description" ] = desc;

						++recurIndex;

						if ( this.ProcessLineItemDetails ) setupLineUpdateDetail( lineUpdateDetail, true );
					}
				}
				else
				{
					// A one-time line adds its own total, while its line detail sends the unit
					// price together with the quantity.
					totalCost += ( decimal )lineItem[ "total" ];
					paymentResults[ "hasFullPay" ] = true;
					if ( this.ProcessLineItemDetails )
					{
						lineUpdateDetail[ "name" ] = lineItem[ "product.title" ];
						lineUpdateDetail[ "amount" ] = ( ( decimal )lineItem[ "price" ] ).ToString( "F" );
						lineUpdateDetail[ "quantity" ] = lineItem[ "quantity" ];
						lineUpdateDetail[ "index" ] = index;

						setupLineUpdateDetail( lineUpdateDetail, false );
					}
					++index;
				}
			}

			decimal shippingTotal = ( decimal )m_salesOrder[ "totalShippingHandlingFees" ];
			decimal taxTotal = ( decimal )m_salesOrder[ "totalTaxes" ];
			// The parts are summed before formatting, so 20 + 5.50 + 1.65 gives 27.15. The F
			// format follows the current culture's number format.
			string grossTotal = ( totalCost + shippingTotal + taxTotal ).ToString( "F" );
			info[ "grossTotal" ] = grossTotal;
			paymentResults[ "paymentResults.amount" ] = grossTotal;

			info[ "shippingTotal" ] = shippingTotal.ToString( "F" );
			info[ "netTotal" ] = totalCost.ToString( "F" );
			info[ "taxTotal" ] = taxTotal.ToString( "F" );
			if ( ProcessLineItemDetails )
			{
				StringBuilder sb = new StringBuilder();
				string updateLineItemTpl = getLineItemDetailTemplate();
				foreach ( FlexiMap lineUpdateDetail in lineUpdateDetails  )
					sb.Append( m_app.resMgr.resolve( updateLineItemTpl, new NameAddressSupportDictionaryWrapper( lineUpdateDetail ) ) );
				info[ "lineItemDetails" ] = sb.ToString();
			}
			else info[ "lineItemDetails" ] = "";
			string tplStr = getPaymentRequestTemplate();

			// Runs after every shared value is in info, so a subclass can read or replace any of
			// them before the template is resolved.
			processPaymentInfo( info );
			postBodyContent = m_app.resMgr.resolve( tplStr, new NameAddressSupportDictionaryWrapper( info ) );


			return paymentResults;
		}

		protected virtual void processPaymentInfo( FlexiMap paymentInfo )
		{
		}

		protected virtual void setupLineUpdateDetail( FlexiMap lineDetail, bool isRecurringItem )
		{
		}

		/// <summary>
		/// Swaf.Cmn.IsTrue decides the flag from the payment info's usingSandbox field.
		/// </summary>
		protected virtual bool UsingSandbox { get { return Swaf.Cmn.IsTrue( m_paymentInfo[ "usingSandbox" ] ); } }
		/// <summary>
		/// Posts the body with a 30-second timeout and returns the response text. Any exception,
		/// including the WebException that GetResponse raises for an error status, is logged with
		/// the masked body and leaves an empty string. decodeReply turns that empty string into no
		/// fields, which the PayPal handler treats as a failure.
		/// </summary>
		protected virtual string httpCall( string url, string postBodyContent )
		{
			m_app.Log.println( LoggingLevels.Medium, "{0}-OUT: {1}", m_paymentInfo[ "title" ], maskLogContent( postBodyContent ) );

			string paymentResultsInfo = "";
			HttpWebRequest http = ( HttpWebRequest )WebRequest.Create( url );
			http.Timeout = 30000;
			http.Method = "POST";
			http.ContentLength = Encoding.UTF8.GetByteCount( postBodyContent );
			try
			{
				this.configureWebRequest( http );
				// ContentLength is set again after configureWebRequest, so changes made by that
				// hook cannot leave it out of step with the body. StreamWriter's default UTF-8
				// encoding writes no byte-order mark, so this byte count matches what is sent.
				http.ContentLength = Encoding.UTF8.GetByteCount( postBodyContent );
				using ( StreamWriter writer = new StreamWriter( http.GetRequestStream() ) )
				{
					writer.Write( postBodyContent );
					writer.Close();

					HttpWebResponse response = ( HttpWebResponse )http.GetResponse();
					using ( StreamReader reader = new StreamReader( response.GetResponseStream() ) )
					{
						paymentResultsInfo = reader.ReadToEnd();
					}
					m_app.Log.println( LoggingLevels.Medium, "{0}-IN: {1}", m_paymentInfo[ "title" ], paymentResultsInfo );
				}
			}
			catch ( Exception e )
			{
				m_app.Log.println( LoggingLevels.Medium, "{0}-Exception: {1}\r\n{2}", m_paymentInfo[ "title" ], e.Message, maskLogContent( postBodyContent ) );
			}

			return paymentResultsInfo;
		}

		protected virtual string maskLogContent( string content )
		{
			// Null or empty content is returned unchanged.
			if ( String.IsNullOrEmpty( content ) ) return content;
			return s_sensitiveLogValues.Replace( content, "$1=****" );
		}

		protected virtual void configureWebRequest( HttpWebRequest req )
		{
		}

		protected abstract IBizObj handlePaymentProcessingResponse( IBizObj paymentControlInfo, string paymentCallInfo );
		protected abstract string MainPaymentProcessingUrl { get; }
		protected abstract string SandboxPaymentProcessingUrl { get; }

		protected virtual string doPaymentProcessing( IBizObj paymentResults, string postBodyContent )
		{
			string url = ( UsingSandbox ) ? SandboxPaymentProcessingUrl : MainPaymentProcessingUrl;
			return httpCall( url, postBodyContent );
		}

		/// <summary>
		/// Resolves the recurring template against the order and one recurring entry. Processors
		/// that support recurring payments override getRecurringRequestTemplate and the two methods
		/// below it, because their base versions throw.
		/// </summary>
		protected virtual string setupRecurringPayment( IBizObj recurPayment )
		{
			FlexiMap info = new FlexiMap();
			info[ "salesOrder" ] = m_salesOrder;
			info[ "recurInfo" ] = recurPayment;

			string tplStr = this.getRecurringRequestTemplate();

			string postBodyContent = m_app.resMgr.resolve( tplStr, new NameAddressSupportDictionaryWrapper( info ) );

			return postBodyContent;
		}
		protected virtual string doRecurringPayment( IBizObj recurPayment, string postBodyContent )
		{
			throw new NotSupportedException( "Recurring payments are not supported by this processor." );
		}
		protected virtual IBizObj handleRecurringPaymentResponse( IBizObj recurPayment, string postResultsContent )
		{
			throw new NotSupportedException( "Recurring payments are not supported by this processor." );
		}

		protected virtual string getPaymentRequestTemplate() { return null; }
		protected virtual string getRecurringRequestTemplate() { return null; }
		protected virtual string getLineItemDetailTemplate() { return null; }
		#endregion


		#region Processor Helper Functions
		protected virtual IBizObj createPaymentProcessingResultsBizObj()
		{
			return m_app.bizObjMgr.create( "PaymentProcessingResults" );
		}


		protected virtual bool ProcessLineItemDetails { get { return false; } }
		#endregion


		#region Processor Details/Common Functions
		/// <summary>
		/// Splits on &amp; and then on =, URL-decoding both sides. Pieces without = are skipped,
		/// and a later duplicate key overwrites an earlier one. Only the text between the first and
		/// second = is kept, while an encoded %3D decodes normally, so A=1&amp;B=x%3Dy gives A=1
		/// and B=x=y.
		/// </summary>
		public Dictionary<string, string> decodeReply( string nvpstring )
		{
			Dictionary<string, string> retmap = new Dictionary<string, string>();
			string[] atoms = nvpstring.Split( '&' );
			for ( int i = 0; i < atoms.Length; ++i )
			{
				string val = atoms[ i ];
				string[] tmp = val.Split( '=' );
				if ( tmp.Length < 2 ) continue;
				string key = HttpUtility.UrlDecode( tmp[ 0 ] );
				string value = HttpUtility.UrlDecode( tmp[ 1 ] );
				retmap[ key ] = value;
			}
			return retmap;
		}

		/// <summary>
		/// With saveFullCardNumber false, all but the last four characters become stars, so a
		/// 16-digit number keeps its last four digits after twelve stars. The security code is
		/// always cleared. Any exception is logged and swallowed, leaving the fields set before it
		/// in place.
		/// </summary>
		protected virtual void setupStandardCCInfoIntoResults( IBizObj paymentResults, bool saveFullCardNumber )
		{
			try
			{
				paymentResults[ "cardType" ] = m_paymentInfo[ "paymentInfo.cardType" ];
				string cardNumber = ( string )m_paymentInfo[ "paymentInfo.cardNumber" ];
				if ( !saveFullCardNumber )
				{
					StringBuilder sb = new StringBuilder();
					for ( int index = 0; index < cardNumber.Length - 4; ++index ) sb.Append( "*" );
					sb.Append( cardNumber.Substring( cardNumber.Length - 4 ) );
					cardNumber = sb.ToString();
				}
				paymentResults[ "cardNumber" ] = cardNumber;
				paymentResults[ "nameOnCard" ] = m_paymentInfo[ "paymentInfo.nameOnCard" ];
				paymentResults[ "securityCode" ] = null;
				paymentResults[ "expireDate" ] = m_paymentInfo[ "paymentInfo.expireDate" ];
			}
			catch ( Exception )
			{
				m_app.Log.println( Swaf.Logging.LoggingLevels.Medium, "Unable to save standard CC info into payment results" );
			}
		}
		#endregion


		#region Other Helper Functions
		protected ISecurityPrincipal CurrentPrincipal
		{
			get
			{
				// Debug.Assert checks run only in debug builds; release builds return the value
				// unchecked.
				Debug.Assert( m_app.securityMgr.currentPrincipal != null );
				return m_app.securityMgr.currentPrincipal;
			}
		}

		protected IBizObj CurrentUser
		{
			get
			{
				Debug.Assert( m_app.securityMgr.currentPrincipal.additionalInfo != null );
				Debug.Assert( m_app.securityMgr.currentPrincipal.additionalInfo is IBizObj );

				return ( IBizObj )CurrentPrincipal.additionalInfo;
			}
		}

		protected Swaf.BGuid.Guid ActiveCompanyId
		{
			get
			{
				Debug.Assert( CurrentUser[ "activeCompanyId" ] != null );
				Debug.Assert( CurrentUser[ "activeCompanyId" ] is Swaf.BGuid.Guid );

				return ( Swaf.BGuid.Guid )CurrentUser[ "activeCompanyId" ];
			}
			set
			{
				CurrentUser[ "activeCompanyId" ] = value;
			}
		}

		/// <summary>
		/// Runs the getCachedCompanyInfo rule for the current user's activeCompanyId and yields
		/// null when the rule's result is not an IBizObj.
		/// </summary>
		protected IBizObj ActiveCompany
		{
			get
			{
				return m_app.ruleMgr.execute( "getCachedCompanyInfo", ActiveCompanyId ).CallResults as IBizObj;
			}
		}
		#endregion
	}
}
