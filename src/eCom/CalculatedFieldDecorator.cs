using System;
using System.Text;
using Swaf;
using Swaf.BizObj;

namespace eCom
{
	/// <summary>
	/// A business object field worked out from other fields of the object when it is read: the totals the
	/// checkout, delivery options and payment processors read (an item's total, an order's subtotal) and a
	/// contact's full name. The decorator's name says how, its value names the fields:
	/// sum="items.total,generalHandlingFee" adds the numbers up (through a list, the field of each element),
	/// product="quantity,price" multiplies them, join="firstName,lastName" joins the texts that are set with a space.
	/// </summary>
	[Serializable]
	public class CalculatedFieldDecorator : GenericDecorator, IBizObjDecorator
	{
		public CalculatedFieldDecorator(string name, string val, object otherInfo) : base(name, val, otherInfo)
		{
		}

		public void get(IBizObj parent, IBizObjField field, ref object val, object[] extraInfo, ref bool shouldBeFieldType)
		{
			// The field's default value is decorated with no parent.
			if (parent == null)
				return;
			string[] names = m_val.Split(',');
			if (m_name == "join")
			{
				StringBuilder text = new StringBuilder();
				foreach (string name in names)
					if (!Cmn.IsEmpty(parent.get(name.Trim())))
						text.Append(text.Length == 0 ? "" : " ").Append(parent.get(name.Trim()));
				val = text.ToString();
			}
			else
			{
				decimal result = m_name == "product" ? 1m : 0m;
				foreach (string name in names)
					result = m_name == "product" ? result * number(parent, name.Trim()) : result + number(parent, name.Trim());
				val = result;
			}
			shouldBeFieldType = false;
		}

		/// <summary>The number at the address; through a list, the sum over its elements.</summary>
		protected static decimal number(object obj, string address)
		{
			if (obj is IBizObjList)
			{
				decimal sum = 0m;
				foreach (IBizObj element in (IBizObjList)obj)
					sum += number(element, address);
				return sum;
			}
			int dot = address.IndexOf('.');
			object val = ((IBizObj)obj).get(dot < 0 ? address : address.Substring(0, dot));
			if (dot >= 0)
				return val == null ? 0m : number(val, address.Substring(dot + 1));
			return val == null ? 0m : Convert.ToDecimal(val);
		}

		public void put(IBizObj parent, IBizObjField field, ref object val, object extraInfo, ref bool shouldBeFieldType)
		{
		}

		public bool doesUseFullXmlElement()
		{
			return false;
		}

		public override bool IsStandin
		{
			get { return true; }
		}
	}
}
