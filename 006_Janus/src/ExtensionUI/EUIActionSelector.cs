/*
 * Models an action selector, which is an alert that adds a title, input parameters and an array of
 * buttons. Its initialise first runs the alert step, which registers the selector by Id, and then
 * initialises each button with the same owner and lookup table.
 */
using System;
using System.Collections.Generic;

namespace Janus.ExtensionUI
{
    public class EUIActionSelector : EUIAlert
    {
        protected EUIAttributeString _title = new EUIAttributeString();
        public EUIAttributeString Title { get { return _title; } set { _title.setValue(value); } }
        public String InputParameters { get; internal set; }
        public EUIButton[] Buttons;

        internal override void initialise(IEUIExtension owner, Dictionary<string, EUIElement> itemsById)
        {
            base.initialise(owner, itemsById);

            // Buttons stays null when none were assigned, and then only the base step runs.
            if (Buttons != null)
            {
                foreach (EUIButton btn in Buttons)
                {
                    btn.initialise(owner, itemsById);
                }
            }
        }
    }
}
