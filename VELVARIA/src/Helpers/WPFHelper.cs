/*
 * Static WPF helpers for depth-first searches of the visual tree, switching controls off through
 * the logical or visual tree, loading an image resource, finding the enclosing window and letting
 * queued dispatcher work run. The tree walks recurse from the given object but never test that
 * object itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace VELVARIA.Helpers
{
    public static class WPFHelper 
    {
        /// <summary>
        /// Matched by exact type, so subclasses of TextBox or ComboBox are left alone.
        /// </summary>
        private static List<Type> editableTypes = new List<Type>()
        {
            typeof(TextBox),
            typeof(ComboBox)
        };

        public static T GetChildOfType<T>(DependencyObject depObj) 
            where T : DependencyObject
        {
            if (depObj == null)
            {
                return null;
            }
            for(int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                // A child of type T is returned before its own children are searched; otherwise
                // its subtree is tried before the next sibling.
                var result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;   
        }


        public static T GetChildOfType<T>(DependencyObject depObj, string name) 
            where T : DependencyObject
        {
            if (depObj == null)
            {
                return null;
            }
            for(int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                // Only a T that is also a FrameworkElement can match by Name; a T with another
                // name is still searched below.
                if (child is T)
                {
                    var fe = child as FrameworkElement;
                    if (fe != null)
                    {
                        if (fe.Name == name)
                        {
                            return (T)child;
                        }
                    }
                }
                var result = GetChildOfType<T>(child, name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;   
        }

        public static void DisableClickableControls(DependencyObject dp)
        {
            if(dp == null)
            {
                return;
            }
            // The logical tree can hold non-visual children such as strings; for those the cast
            // gives null and the recursive call returns at once. Controls are only disabled here,
            // never re-enabled.
            foreach (object obj in LogicalTreeHelper.GetChildren(dp))
            {
                if (obj is ComboBox || obj is TextBoxBase || obj is ButtonBase)
                {
                    (obj as Control).IsEnabled = false;
                }
                DisableClickableControls(obj as DependencyObject);
            }

        }

        public static void MakeAllEditableControlsReadonly(DependencyObject depObj, bool isReadonly)
        {
            if (depObj is null)
            {
                return;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                // Descendants are switched before this child; IsEnabled is set to the opposite of
                // isReadonly.
                MakeAllEditableControlsReadonly(child, isReadonly);

                foreach (Type type in editableTypes)
                {
                    if (child.GetType() == type)
                    {
                        (child as Control).IsEnabled = !isReadonly;
                    }
                }
            }
        }

        public static ImageSource GetImage(string imageName)
        {
            // Null when no Application exists or the resource is not an ImageSource; FindResource
            // throws if the key is missing.
            return Application.Current?.FindResource(imageName) as ImageSource;
        }
        
        public static Window GetParentWindow(DependencyObject control)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(control);

            // Starts at the parent, so a Window passed in is not returned; null when no ancestor
            // is a Window.
            while (parent != null && !(parent is Window))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as Window;
        }

        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // The frame ends once this Background-priority callback runs, so work queued at higher
            // priority, such as rendering and input, is processed first while PushFrame blocks.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(f =>
                {
                    ((DispatcherFrame)f).Continue = false;

                    return null;
                }), frame);
            Dispatcher.PushFrame(frame);
        }
    }
}
