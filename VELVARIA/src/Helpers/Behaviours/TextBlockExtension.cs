/*
 * Renders a limited inline markup in a TextBlock. The FormattedText string is parsed as an XML
 * fragment, and each text node becomes a Run. B/BOLD, I/ITALIC and U/UNDERLINE elements, matched
 * case-insensitively, wrap their recursively processed children in Bold, Italic or Underline, and
 * elements may nest. For example, "<b>Total:</b> 5" yields a Bold run "Total:" followed by a Run "
 * 5". Other elements are dropped together with their content, as are non-text, non-element nodes
 * such as comments. Markup that is not well-formed makes the XML reader throw during the change
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Linq;

namespace VELVARIA.Helpers.Behaviours
{
    /// <summary>
    /// Позволяет задавать стили части текста в TextBlock
    /// </summary>
    public static class TextBlockExtension
    {
        public static readonly DependencyProperty FormattedTextProperty =
                    DependencyProperty.RegisterAttached(
            "FormattedText", typeof(string), typeof(TextBlockExtension),
                            new UIPropertyMetadata(String.Empty,
                FormattedTextChanged));

        public static string GetFormattedText(DependencyObject obj)
        {
            return (string)obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(DependencyObject obj,
                                            string value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }

        private static void FormattedTextChanged(
            DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            // A null value is treated as an empty string, which parses to an empty Span.
            string str = e.NewValue as string ?? String.Empty;

            // Targets that are not TextBlocks are ignored.
            TextBlock textBlock = sender as TextBlock;
            if (textBlock != null)
            {
                // Clear previous text and set current one
                textBlock.Inlines.Clear();
                textBlock.Inlines.Add(Process(str));
            }
        }

        private static System.Windows.Documents.Inline Process(string value)
        {
            List<XNode> nodes = new List<XNode>();

            // Fragment conformance allows several top-level nodes and bare text, so input needs no
            // single root element.
            XmlReaderSettings settings = new XmlReaderSettings()
            {
                ConformanceLevel = ConformanceLevel.Fragment
            };
            using (var stringReader = new StringReader(value))
            using (var reader = XmlReader.Create(stringReader, settings))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    // ReadFrom consumes a whole node and advances the reader past it, which is
                    // what moves the loop toward EOF.
                    nodes.Add(XNode.ReadFrom(reader));
                }
            }
            Span mainSpan = new Span();
            InternalProcess(mainSpan, nodes);
            return mainSpan;
        }

        private static void InternalProcess(Span span, IEnumerable<XNode> nodes)
        {
            foreach (XNode node in nodes)
            {
                if (node.NodeType == XmlNodeType.Text)
                {
                    span.Inlines.Add(new Run(node.ToString()));
                }
                else if (node.NodeType == XmlNodeType.Element)
                {
                    Span curSpan = new Span();
                    var element = (XElement)node;
                    // Children are processed into their own span first, so nested tags such as
                    // <b><i>x</i></b> produce nested Bold/Italic inlines.
                    InternalProcess(curSpan, element.Nodes());

                    switch (element.Name.LocalName.ToUpperInvariant())
                    {
                        case "B":
                        case "BOLD":
                            Bold bold = new Bold(curSpan);
                            span.Inlines.Add(bold);
                            break;

                        case "I":
                        case "ITALIC":
                            Italic italic = new Italic(curSpan);
                            span.Inlines.Add(italic);
                            break;

                        case "U":
                        case "UNDERLINE":
                            Underline underline = new Underline(curSpan);
                            span.Inlines.Add(underline);
                            break;

                        // An unknown tag's span is never added, so its content disappears from the
                        // output.
                        default:
                            break;
                    }
                }
            }
        }
    }
}
