/*
 * Supplies the PayPal-specific pieces that the base class's card-payment flow calls into. These
 * are the request and line-item templates, the live and sandbox URLs, a hook that URL-encodes
 * credentials, card and contact fields into the template map, and a parser for the reply. The base
 * class builds the map, calls processPaymentInfo, resolves the $name$ placeholders and posts the
 * body. handlePaymentProcessingResponse then reads the ACK field to either mark success or copy
 * the first reported error.
 */
using System;
using System.Collections.Generic;
using System.Web;
using eComPayment;
using Swaf.BizObj;
using Swaf.Logging;
using Swaf.Container;

namespace PayPal
{
	public class PayPalCreditCardPaymentProcessor : BasePaymentProcessor
	{
		public PayPalCreditCardPaymentProcessor( Swaf.IApplication app ) : base( app ) { }

		#region BasePaymentProcessor Members
		/// <summary>
		/// Creates the results object from the type named by resultsBizObjType in the payment info
		/// and reports the outcome through paymentControlInfo. Success sets paymentSuccessful and
		/// copies the transaction, AVS and CVV2 reply fields into the results. Anything else stores
		/// the first error entry on the control info.
		/// </summary>
		protected override IBizObj handlePaymentProcessingResponse( IBizObj paymentControlInfo, string paymentCallInfo )
		{
			IBizObj paymentResults = m_app.bizObjMgr.create( ( string )m_paymentInfo[ "resultsBizObjType" ] );

			Dictionary<string, string> replyVars = decodeReply( paymentCallInfo );
			string paymentCallAction = getReplyValue( replyVars, "ACK" );
			// ACK is lower-cased before comparing, so Success and SUCCESSWITHWARNING both count as
			// success. A missing ACK stays null and falls to the failure branch.
			if ( paymentCallAction != null ) paymentCallAction = paymentCallAction.ToLower();
			if ( paymentCallAction != null && ( paymentCallAction.CompareTo( "success" ) == 0 || paymentCallAction.CompareTo( "successwithwarning" ) == 0 ) )
			{
				m_app.Log.println( LoggingLevels.Medium, "Paypal processed successfully: {0}", paymentCallAction );

				paymentControlInfo[ "paymentSuccessful" ] = true;

				// Passing false stores only the last four card characters, with the rest replaced
				// by stars.
				this.setupStandardCCInfoIntoResults( paymentResults, false );
				paymentResults[ "transactionId" ] = replyVars[ "TRANSACTIONID" ];
				paymentResults[ "avsCode" ] = replyVars[ "AVSCODE" ];
				paymentResults[ "cvv2Match" ] = replyVars[ "CVV2MATCH" ];
			}
			else
			{
				m_app.Log.println( LoggingLevels.Medium, "Paypal processing failed: {0}", ( paymentCallAction == null ) ? "'null'" : paymentCallAction );

				// Only the first error entry, the one with suffix 0, is kept; absent keys become
				// null through getReplyValue.
				paymentControlInfo[ "error.code" ] = getReplyValue( replyVars, "L_ERRORCODE0" );
				paymentControlInfo[ "error.shortMessage" ] = getReplyValue( replyVars, "L_SHORTMESSAGE0" );
				paymentControlInfo[ "error.longMessage" ] = getReplyValue( replyVars, "L_LONGMESSAGE0" );
			}

			return paymentResults;
		}

		/// <summary>
		/// Returns null instead of throwing when the key is absent from the decoded reply.
		/// </summary>
		private static string getReplyValue( Dictionary<string, string> replyVars, string key )
		{
			string value;
			return replyVars.TryGetValue( key, out value ) ? value : null;
		}

		/// <summary>
		/// The base class picks this endpoint or the sandbox one from the payment info's
		/// usingSandbox flag.
		/// </summary>
		protected override string MainPaymentProcessingUrl { get { return m_app.resMgr.resolve( "$PayPalNvpUrl$" ); } }
		protected override string SandboxPaymentProcessingUrl { get { return m_app.resMgr.resolve( "$PayPalSandboxNvpUrl$" ); } }

		/// <summary>
		/// Returning true makes the base class build one map per order line, call
		/// setupLineUpdateDetail on it and expand getLineItemDetailTemplate into $lineItemDetails$.
		/// </summary>
		protected override bool ProcessLineItemDetails { get { return true;  } }

		/// <summary>
		/// Called after totals and line details are already in the map and before the template is
		/// resolved, so every $nvp...$ placeholder in the templates must be set here. Values are
		/// URL-encoded because they are pasted as-is into the &amp;-separated body.
		/// </summary>
		protected override void processPaymentInfo( FlexiMap paymentInfo )
		{
			paymentInfo[ "nvpUserName" ] = nvpEncode( m_settings[ "userName" ] );
			paymentInfo[ "nvpPassword" ] = nvpEncode( m_settings[ "password" ] );
			paymentInfo[ "nvpSignature" ] = nvpEncode( m_settings[ "signature" ] );

			paymentInfo[ "nvpCardType" ] = nvpEncode( m_paymentInfo[ "paymentInfo.cardType" ] );
			paymentInfo[ "nvpCardNumber" ] = nvpEncode( m_paymentInfo[ "paymentInfo.cardNumber" ] );
			paymentInfo[ "nvpExpireDate" ] = nvpEncode( m_paymentInfo[ "paymentInfo.expireDateValidateFormat" ] );
			paymentInfo[ "nvpSecurityCode" ] = nvpEncode( m_paymentInfo[ "paymentInfo.securityCode" ] );

			// The contact's default address fills both the billing and the shipping fields of the
			// template.
			paymentInfo[ "nvpFirstName" ] = nvpEncode( m_salesOrder[ "orderContact.firstName" ] );
			paymentInfo[ "nvpLastName" ] = nvpEncode( m_salesOrder[ "orderContact.lastName" ] );
			paymentInfo[ "nvpFullName" ] = nvpEncode( m_salesOrder[ "orderContact.fullName" ] );
			paymentInfo[ "nvpStreet1" ] = nvpEncode( m_salesOrder[ "orderContact.defaultAddress.street1" ] );
			paymentInfo[ "nvpStreet2" ] = nvpEncode( m_salesOrder[ "orderContact.defaultAddress.street2" ] );
			paymentInfo[ "nvpCity" ] = nvpEncode( m_salesOrder[ "orderContact.defaultAddress.city" ] );
			paymentInfo[ "nvpState" ] = nvpEncode( m_salesOrder[ "orderContact.defaultAddress.stateProvince" ] );
			paymentInfo[ "nvpCountryCode" ] = nvpEncode( m_salesOrder[ "orderContact.defaultAddress.country.regionCode" ] );
			paymentInfo[ "nvpZip" ] = nvpEncode( m_salesOrder[ "orderContact.defaultAddress.zipCode" ] );
		}

		protected override void setupLineUpdateDetail( FlexiMap lineDetail, bool isRecurringItem )
		{
			// Only the name is encoded; amount and quantity arrive as numbers formatted by the
			// base class.
			lineDetail[ "nvpName" ] = nvpEncode( lineDetail[ "name" ] );
		}

		/// <summary>
		/// A null value becomes an empty string, so the field is sent with nothing after the equals
		/// sign.
		/// </summary>
		private static string nvpEncode( object value )
		{
			return ( value == null ) ? "" : HttpUtility.UrlEncode( value.ToString() );
		}

		/// <summary>
		/// Line breaks are stripped after the literal, so each line and its trailing &amp; join
		/// into one body and the blank lines add nothing. $grossTotal$, $netTotal$,
		/// $shippingTotal$, $taxTotal$ and $lineItemDetails$ are filled by the base class.
		/// </summary>
		protected override string getPaymentRequestTemplate()
		{
			return
@"METHOD=DoDirectPayment&
USER=$nvpUserName$&
PWD=$nvpPassword$&
SIGNATURE=$nvpSignature$&
SUBJECT=&
VERSION=54.0&
PAYMENTACTION=Sale&
CURRENCYCODE=USD&

CREDITCARDTYPE=$nvpCardType$&
ACCT=$nvpCardNumber$&
EXPDATE=$nvpExpireDate$&
CVV2=$nvpSecurityCode$&
FIRSTNAME=$nvpFirstName$&
LASTNAME=$nvpLastName$&
STREET=$nvpStreet1$&
STREET2=$nvpStreet2$&
CITY=$nvpCity$&
STATE=$nvpState$&
COUNTRYCODE=$nvpCountryCode$&
ZIP=$nvpZip$&

SHIPTONAME=$nvpFullName$&
SHIPTOSTREET=$nvpStreet1$&
SHIPTOSTREET2=$nvpStreet2$&
SHIPTOCITY=$nvpCity$&
SHIPTOSTATE=$nvpState$&
SHIPTOZIP=$nvpZip$&
SHIPTOCOUNTRY=$nvpCountryCode$&
AMT=$grossTotal$&
ITEMAMT=$netTotal$&
SHIPPINGAMT=$shippingTotal$&
TAXAMT=$taxTotal$&

$lineItemDetails$
".Replace( "\r", "" ).Replace( "\n", "" );
		}

		/// <summary>
		/// The base class resolves this once per line map, filling index, amount, quantity and
		/// nvpName, and joins the copies in line order.
		/// </summary>
		protected override string getLineItemDetailTemplate()
		{
			return
@"
L_NAME$index$=$nvpName$&
L_AMT$index$=$amount$&
L_QTY$index$=$quantity$
".Replace( "\r", "" ).Replace( "\n", "" );
		}
		#endregion
	}
}
