using System;

using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;


using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Alronia.Gui.AspNet.Pelvoto2;
using eCom;
using eComPayment.Gui;

namespace NewGui.std {
	public partial class AfterExternalPayment : PelvotoBasePage {
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;
		protected BizProc orderBP;
		protected BizProc checkout;
		protected BizProc payment;
		protected BizProc paypal;

		protected override void OnPreRender ( EventArgs e ) {
			base.OnPreRender ( e );

			IPaymentProcessingBizProc pgbizProc = null ;
			IBizObj extBizObj = null;
			PaymentProcessResults ppr = PaymentProcessResults.paymentFailure;

			// Check to see what the payment gateway has to say.
			pgbizProc = paypal.TheBizProc as IPaymentProcessingBizProc;
			// If the order does not use this payment, ppr stays paymentFailure, so nothing is
			// recorded and only MoveNext runs below.
			if ( payment != null && pgbizProc.isOrderUsingPayment == true ) {
				ppr = pgbizProc.validatePaymentProcessing();
				extBizObj = paypal.TheBizProc.CurrentBizObj;
			}

			// Now that we have the biz obj from the external payment gateway, we should add it to our payment.
			if ( ppr == PaymentProcessResults.paymentSuccess && extBizObj != null ) {
				payment.TheBizProc.updateBizObj ( extBizObj );
			}

			// On success the checkout is advanced without navigating and marked completed before
			// the navigating MoveNext below.
			if ( ppr == PaymentProcessResults.paymentSuccess ) {
				checkout.TheBizProc.Actions["MoveNextNoNav"].trigger ( );
				checkout.TheBizProc.CurrentBizObj.put ( "stepCompleted", true );
			}

			// We did the payment step any way so go to the next step. 	Either the payment was processed
			// successfully, we want to go on, or it failed, and we want to revert back to the config step anyway.
			checkout.TheBizProc.Actions["MoveNext"].trigger ( );
		}
	}
}
