namespace Swaf.BizRule
{
	/// <summary>
	/// This decorator describes the parameters of a business rule.  The value should be a list of
	/// entries in the format <code>name(type, description)</code>, one for each parameter.
	/// </summary>
	public class BizRuleParamDecorator : GenericDecorator
	{
		public BizRuleParamDecorator(string name, string val, object otherInfo) 
		: base(name, val, otherInfo)
		{ 
			// Each match becomes one parameter; text that does not fit name(type, description) is
			// skipped silently, and null val throws.
			System.Text.RegularExpressions.MatchCollection matches = s_paramRegex.Matches(val);
			foreach(System.Text.RegularExpressions.Match m in matches)
				m_params.Add(new ParamInfo(m.Groups["name"].Value, m.Groups["desc"].Value, m.Groups["type"].Value));
		}

        /// <summary>
        /// The name takes everything before the opening parenthesis, starting at the first character
        /// that is not a separator or whitespace. The type must be word characters, and the
        /// description runs up to the first closing parenthesis.
        /// </summary>
        protected static System.Text.RegularExpressions.Regex s_paramRegex = 
            new System.Text.RegularExpressions.Regex(@"(?'name'[^\(,\s][^\(]*)\((?'type'\w+),\s*(?'desc'[^\)]*)\)");

        protected System.Collections.Generic.List<ParamInfo> m_params = new System.Collections.Generic.List<ParamInfo>();
        public System.Collections.Generic.List<ParamInfo> RuleParams { get {return m_params; } }
	}

    public class ParamInfo
    {
        /// <summary>
        /// The arguments are taken in the order name, description, type, while the regex groups are
        /// read as name, desc, type.
        /// </summary>
        public ParamInfo(string n, string d, string f) { Name = n; Description = d; FactoryType = f; }
        public string Name;
        public string Description;
        public string FactoryType;
    }

}
