/*
 * Draws a list of coloured menu lines once, then reads keys without echo until one matches an
 * item's key, runs that item's callback and returns. The whole interaction happens inside the
 * constructor, so a callback that builds another menu runs nested within the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimCityLanguagePatch
{

    class MenuBuilder
    {
        // Variables

        private Boolean keyPressed = false;

        // Methods

        public MenuBuilder(List<MenuItem> items, string title = "", Boolean cursor = true, int height = 25, int width = 80)
        {
            Console.Title = title;
            // Window and buffer sizes are set only on Windows NT platforms.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Console.WindowHeight = height;
                Console.WindowWidth = width;
                Console.SetBufferSize(width, height);
            }
            Console.CursorVisible = cursor;

            MenuItem menuItem;
            Boolean keysWasWrittenToConsole = false;

            while (!keyPressed)
            {
                if (!keysWasWrittenToConsole)
                {
                    foreach (var item in items)
                    {
                        Console.ForegroundColor = item.fg;
                        Console.BackgroundColor = item.bg;
                        Console.WriteLine(item.text);

                        keysWasWrittenToConsole = true;
                    }
                }

                // Input

                var choice = Console.ReadKey(true);

                menuItem = null;
                // Keys are compared as typed characters, so Q does not match q; unmatched keys are
                // ignored and reading continues, and two items sharing a key make SingleOrDefault
                // throw.
                menuItem = items.SingleOrDefault(x => x.keyIndex == choice.KeyChar);

                if (menuItem != null)
                {
                    // The callback runs before the loop ends, so its work, including any nested
                    // menu, completes before this constructor returns.
                    menuItem.callback();
                    keyPressed = true;
                }
            }
        }
    }

    class MenuItem
    {
        // Variables

        public String text;
        public Action callback;
        public ConsoleColor fg;
        public ConsoleColor bg;
        public char keyIndex;

        // Methods

        public MenuItem(String text, Action callback, char keyIndex, ConsoleColor fg = ConsoleColor.White, ConsoleColor bg = ConsoleColor.Black)
        {
            this.text = text;
            this.callback = callback;
            this.fg = fg;
            this.bg = bg;
            this.keyIndex = keyIndex;
        }
    }
}
