/*
 * Supplies a default widget that other GUI types can inherit: display and observer members do
 * nothing, sizing returns an empty pair, and the identifying names come from the XML layout
 * template. The template is stored through LayoutTemplate. Id, ShortName, Description and
 * MediumName each read one attribute of that template, so all of them give empty strings until a
 * template has been set. ParentLayout is the only other stored state, and the containing layout
 * assigns it.
 */
using System;
using System.Xml;

using Swaf;

namespace Swaf.Gui{public class BaseGuiWidget : IGuiWidget, ILayoutTemplateHandler
{
    /// <summary>
    /// Set only through LayoutTemplate; while it is null, every name property returns an empty
    /// string.
    /// </summary>
    protected XmlElement m_origionalTemplate;
    protected ILayoutManager m_parentLayout;

    #region constructor and destructor
    public BaseGuiWidget()
    {}
	#endregion
	#region instance methods/members
    
    // gui must fill in
    public virtual GuiType WidgetType
    {
        get { return GuiType.DataDisplay; }
    }    
    public virtual void disableUpdate()
    {}
    public virtual void addObserver(string eventName, System.Delegate observer)
    {}
    public virtual void enableUpdate()
    {}
    public virtual ILayoutManager ParentLayout
    {
        get { return m_parentLayout; }
        set { m_parentLayout = value; }
    }
    public virtual void removeObserver(string eventName, System.Delegate observer)
    {}
    public virtual void show(ILocation location)
    {}
    public virtual void hide()
    {}
    public string Id
    {
        get 
        {
            // GetAttribute yields an empty string for an absent attribute, so callers see "" both
            // when there is no template and when the template lacks the attribute.
            if(m_origionalTemplate != null)
                return m_origionalTemplate.GetAttribute("id");
            return "";
        }
    }
    public virtual string ShortName
    {
        get 
        {
            if(m_origionalTemplate != null)
                return m_origionalTemplate.GetAttribute("name");
            return "";
        }
    }
    public virtual string Description
    {
        get 
        {
            if(m_origionalTemplate != null)
                return m_origionalTemplate.GetAttribute("description");
            return "";
        }
    }
    public virtual string MediumName
    {
        get 
        {
            if(m_origionalTemplate != null)
                return m_origionalTemplate.GetAttribute("mediumName");
            return "";
        }
    }    
    public virtual string ValueProperty
    {
        get { return null; }
    }
    public virtual object Ctl
    {
        get { return null; }
    }
    public virtual NumericPair MinimumSize(object parentContext)
    {
        return new NumericPair();
    }
    public virtual void sizePositionTo(Rect r)
    {}
    
    // ILayoutTemplateHandler interface 
    public virtual XmlElement LayoutTemplate
    {
        get { return m_origionalTemplate; }
        set { m_origionalTemplate = value; }
    }
	#endregion
}
}
