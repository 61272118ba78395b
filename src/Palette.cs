/*
 * Holds the current colour set as static ARGB ints, filled by Apply for either the light or the
 * dark theme. The static constructor applies the light set, so every field is filled before it is
 * first read. Each Apply call overwrites every colour field and Dark, and code that copied a value
 * earlier keeps the old one until it reads again. The rest unpacks ARGB channels and computes WCAG
 * relative luminance and contrast ratio.
 */
using System;

namespace milaVik
{
    // 색상 묶음입니다. 밝은 테마와 다크 테마의 값을 둡니다.
    internal static class Palette
    {
        // 화면에 쓰는 색 (ARGB)
        public static int Bg, Card, Text, Sub, Line;
        public static int Blue, BlueDark, Mint, Red;
        public static int Mine, Other, MineText;
        public static int Field, Panel, Hint;

        public static int HeaderA, HeaderB;
        public static int OnHeader, OnHeaderSub;
        public static int OnMine;
        public static int CardLine;
        public static bool Dark { get; private set; }

        // 처음에는 밝은 테마입니다.
        static Palette() { Apply(false); }

        public static void Apply(bool dark)
        {
            Dark = dark;
            if (!dark)
            {
                // The hex literals are larger than int.MaxValue, so unchecked casts are needed to
                // store them. The alpha byte of FF makes them opaque and the resulting ints
                // negative.
                Bg = unchecked((int)0xFFF4F7FB);       // #F4F7FB
                Card = unchecked((int)0xFFFFFFFF);
                Text = unchecked((int)0xFF1A2B45);     // #1A2B45
                Sub = unchecked((int)0xFF6B7C93);      // #6B7C93
                Line = unchecked((int)0xFFDDE5EF);     // #DDE5EF
                Blue = unchecked((int)0xFF2F6FE4);     // #2F6FE4
                BlueDark = unchecked((int)0xFF1B4DB8); // #1B4DB8
                Mint = unchecked((int)0xFF17A892);     // #17A892
                Red = unchecked((int)0xFFD94A4A);      // #D94A4A
                Mine = unchecked((int)0xFF2F6FE4);
                Other = unchecked((int)0xFFFFFFFF);
                MineText = unchecked((int)0xFFFFFFFF);
                Field = unchecked((int)0xFFF7F9FC);    // #F7F9FC 입력칸 배경
                Panel = unchecked((int)0xFFF7FAFD);    // #F7FAFD
                Hint = unchecked((int)0xFF9AA7BC);     // #9AA7BC 자리표시(흐림)
                HeaderA = unchecked((int)0xFF0D47A1);  // #0D47A1
                HeaderB = unchecked((int)0xFF1565C0);  // #1565C0
                OnHeader = unchecked((int)0xFFFFFFFF);
                OnHeaderSub = unchecked((int)0xFFD6E4F7); // #D6E4F7
                OnMine = unchecked((int)0xFFFFFFFF);
                CardLine = unchecked((int)0xFFE6ECF4);  // #E6ECF4
            }
            else
            {
                Bg = unchecked((int)0xFF12161C);       // #12161C
                Card = unchecked((int)0xFF1B212B);     // #1B212B
                Text = unchecked((int)0xFFE8EDF5);     // #E8EDF5
                Sub = unchecked((int)0xFF9AA7BC);      // #9AA7BC
                Line = unchecked((int)0xFF2C3542);     // #2C3542 테두리
                Blue = unchecked((int)0xFF6FA8FF);     // #6FA8FF
                BlueDark = unchecked((int)0xFF142A52); // #142A52
                Mint = unchecked((int)0xFF2ED3BE);     // #2ED3BE
                Red = unchecked((int)0xFFFF8A8A);      // #FF8A8A
                Mine = unchecked((int)0xFF2B63C8);     // #2B63C8
                Other = unchecked((int)0xFF232B36);    // #232B36
                MineText = unchecked((int)0xFFFFFFFF);
                Field = unchecked((int)0xFF232B36);    // #232B36 입력칸 배경
                Panel = unchecked((int)0xFF171D25);    // #171D25
                Hint = unchecked((int)0xFF8C9AB0);     // #8C9AB0 자리표시(흐림)
                HeaderA = unchecked((int)0xFF101B31);  // #101B31
                HeaderB = unchecked((int)0xFF1B3462);  // #1B3462
                OnHeader = unchecked((int)0xFFF2F6FF); // #F2F6FF
                OnHeaderSub = unchecked((int)0xFFB9CBE6); // #B9CBE6
                OnMine = unchecked((int)0xFFFFFFFF);
                CardLine = unchecked((int)0xFF2C3542);  // #2C3542
            }
        }

        // 색 숫자를 쉽게 읽기
        public static int A(int argb) { return (argb >> 24) & 0xFF; }
        public static int R(int argb) { return (argb >> 16) & 0xFF; }
        public static int G(int argb) { return (argb >> 8) & 0xFF; }
        public static int B(int argb) { return argb & 0xFF; }

        // WCAG 판단: 상대적 광도 L = 0.2126·R + 0.7152·G + 0.0722·B (감마 풀기는 sRGB)
        public static double Luminance(int argb)
        {
            return 0.2126 * Channel(R(argb)) + 0.7152 * Channel(G(argb)) + 0.0722 * Channel(B(argb));
        }

        /// <summary>
        /// Turns an 8-bit sRGB channel into linear light: 0 gives 0, 255 gives 1, and values at or
        /// below the 0.03928 threshold are only divided by 12.92.
        /// </summary>
        private static double Channel(int v)
        {
            double c = v / 255.0;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // WCAG 대비: (밝은 L + 0.05) / (어두운 L + 0.05)
        public static double Contrast(int a, int b)
        {
            // The arguments may come in either order, since the lighter luminance always goes on
            // top. The ratio runs from 1 for equal colours to 21 for white on black: 1.05 / 0.05.
            double la = Luminance(a), lb = Luminance(b);
            double hi = Math.Max(la, lb), lo = Math.Min(la, lb);
            return (hi + 0.05) / (lo + 0.05);
        }
    }
}
