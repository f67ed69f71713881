/*
 * Builds the catalog of payment processors from configuration and creates processor objects by
 * their configured class name. registerForConfig attaches one handler to each <PaymentProcessor>
 * element and one to each of its Description, CheckoutDescription and BusinessObject children. The
 * element handler adds a new "PaymentProcessor" object to the shared list and stores it in the
 * config context under "processor". The child handlers then fill in that same object, so the
 * element handler has to run before its children. At run time createProcessor looks up a processor
 * by id and builds its class by reflection.
 */
using System;

using Swaf;
using Swaf.BizObj;
using Swaf.Config;
using Swaf.Container;
using Swaf.BGuid;

namespace eComPayment
{
	public class PaymentProcessorConfigPartner : IConfigPartner
	{
		protected IApplication m_app;

		protected IBizObjList m_paymentProcessors;

		public PaymentProcessorConfigPartner(IApplication app)
		{
			m_app = app;
		}

		public IBizObjList PaymentProcessors
		{
			get
			{
				// The list is created on first use, so config handlers and lookups share the same
				// instance.
				if (m_paymentProcessors == null)
					m_paymentProcessors = m_app.bizObjMgr.createList("PaymentProcessor");
				return m_paymentProcessors;
			}
		}

		public IBizObj getPaymentProcessor(object id)
		{
			return this.PaymentProcessors.search("id", id);
		}

		public IPaymentProcessor createProcessor(object id)
		{
			IPaymentProcessor p = null;
			IBizObj bo = getPaymentProcessor(id);
			if (bo != null)
			{
				String className = (String)(bo.get("processorClass"));
				// The class must have a constructor taking IApplication. Application.currentApp is
				// passed to it, not m_app. The result is null when the id is not found or when the
				// built object is not an IPaymentProcessor.
				p = Cmn.callCtor(className, new Type[] { typeof(IApplication) }, new object[] { Application.currentApp })
					as IPaymentProcessor;
			}
			return p;
		}

		#region IConfigPartner Members

		private enum ProcBizObjMetaType { PayProcConfig, PayProcPayment, PayProcResults }

		public void registerForConfig(IConfigManager config)
		{
			config.registerHandler("...<PaymentProcessor>", new ProcessorConfigHandler(m_app, this));
			config.registerHandler("...<PaymentProcessor> <Description>", new DescriptionConfigHandler(m_app, "description"));
			config.registerHandler("...<PaymentProcessor> <CheckoutDescription>", new DescriptionConfigHandler(m_app, "checkoutDescription"));
			config.registerHandler("...<PaymentProcessor> <BusinessObject>", new BizObjConfigHandler(m_app, this));
		}

		public void checkConfigStatus()
		{
		}

		#endregion

		#region Inner Config Handler Classes

		protected internal class ProcessorConfigHandler : ConfigHandler
		{
			protected IApplication m_app;
			protected PaymentProcessorConfigPartner m_parent;

			public ProcessorConfigHandler(IApplication app, PaymentProcessorConfigPartner parent)
			{
				m_app = app;
				m_parent = parent;
			}

			protected static string[] s_validAttributes = new string[]
			{
				"id", "title", "checkoutTemplate", "reviewTemplate", "configTemplate", "processorClass", "usesExternalRegistration"
			};

			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_validAttributes);

				IBizObj p = m_parent.PaymentProcessors.insertNew();
				// The id attribute is turned into a Swaf.BGuid.Guid, so that getPaymentProcessor's
				// search can match on it.
				p.put("id", new Swaf.BGuid.Guid(configInfo.getAttribute("id")));
				p.put("title", configInfo.getAttribute("title"));
				p.put("checkoutTemplate", configInfo.getAttribute("checkoutTemplate"));
				p.put("reviewTemplate", configInfo.getAttribute("reviewTemplate"));
				p.put("configTemplate", configInfo.getAttribute("configTemplate"));
				p.put("processorClass", configInfo.getAttribute("processorClass"));
				p.put("usesExternalRegistration", Cmn.IsTrue(configInfo.getAttribute("usesExternalRegistration")));

				// The child handlers read this context entry. They cast it directly, so they
				// depend on it being set here first.
				configInfo.Context["processor"] = p;
			}
		}

		protected internal class DescriptionConfigHandler : ConfigHandler
		{
			protected string m_fieldName = "description";

			public DescriptionConfigHandler(IApplication app, string fieldName)
			{
				// The target field is fixed per registration: "description" or
				// "checkoutDescription".
				m_fieldName = fieldName;
			}

			protected static string[] s_validAttributes = new string[0];

			public override void executeBefore(IConfigElement configInfo)
			{
				IBizObj p = (IBizObj)configInfo.Context["processor"];
				p.put(m_fieldName, configInfo.getChildText());
			}
		}

		protected internal class BizObjConfigHandler : ConfigHandler
		{
			protected PaymentProcessorConfigPartner m_parent;

			public BizObjConfigHandler(IApplication app, PaymentProcessorConfigPartner parent)
			{
				m_parent = parent;
			}

			protected static string[] s_validAttributes = new string[0];

			public override void executeBefore(IConfigElement configInfo)
			{
				IBizObj p = (IBizObj)configInfo.Context["processor"];
				string metaType = configInfo.getAttribute("metaType");
				// A missing or empty metaType leaves the processor unchanged.
				if (!Cmn.IsEmpty(metaType))
				{
					// The match ignores case, so "payprocconfig" selects PayProcConfig. A value
					// naming no member makes Enum.Parse throw.
					switch ((ProcBizObjMetaType)Enum.Parse(typeof(ProcBizObjMetaType), metaType, true))
					{
						case ProcBizObjMetaType.PayProcConfig:
							p.put("configBizObjType", configInfo.getAttribute("type"));
							break;
						case ProcBizObjMetaType.PayProcPayment:
							p.put("paymentBizObjType", configInfo.getAttribute("type"));
							break;
						case ProcBizObjMetaType.PayProcResults:
							p.put("resultsBizObjType", configInfo.getAttribute("type"));
							break;
					}
				}
			}
		}

		#endregion
	}
}
