/*
 * Two message-only exception types, each deriving directly from Exception rather than from each
 * other.
 */
using System;

namespace LandeDor.Cihazlar
{
    public class CihazHatasi : Exception
    {
        public CihazHatasi(string mesaj) : base(mesaj) { }
    }

    public class CihazBaglantiKoptu : Exception
    {
        public CihazBaglantiKoptu(string mesaj) : base(mesaj) { }
    }
}
