/*
 * Widget contract for a display that can show a text message.
 */
using System;
using Swaf.Gui;

namespace Alronia.Gui
{
    public interface IMessageDisplay : IWidget
    {
        void displayMessage(String msg);
    }
}
