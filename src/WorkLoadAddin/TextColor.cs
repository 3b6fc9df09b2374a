using System.Drawing;

namespace WorkLoadAddin {
    /// <summary>
    /// Pairs a tag text with the colour it is drawn in. Both are fixed once constructed.
    /// </summary>
    public class TextColor
    {
        // @desc Text tag
        public string Text { get; private set; }

        // @desc Barva se kterou bude tag vybarven
        public Color ColorText { get; private set; }

        // @desc Inicializator
        public TextColor(string text, Color color)
        {
            Text = text;
            ColorText = color;
        }

    }
}
