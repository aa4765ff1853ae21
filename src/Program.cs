/*
 * Builds a ListenIphoneService, passes CreateService the first argument as an integer, then calls
 * StartIos, then Listen.
 */
using System;

namespace MacIosService
{
    static class Program
    {
        static void Main(string[] args)
        {
            ListenIphoneService service = new ListenIphoneService();
            service.CreateService(int.Parse(args[0]));
            service.StartIos();
            service.Listen();
        }
    }
}
