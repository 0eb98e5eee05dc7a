/*
 * Hosts the AuthorizationSubscriber service in a console process, with endpoints taken from
 * App.config. Open builds and opens the ServiceHost and leaves closing it to the caller. Main
 * prints each endpoint address and keeps the host open until a line is read from the console.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber
{
    /// <summary>
    /// Self-host: opens the service as App.config configures it and runs until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static ServiceHost Open()
        {
            ServiceHost host = new ServiceHost(typeof(AuthorizationSubscriber));
            host.Open();
            return host;
        }

        public static void Main()
        {
            using (ServiceHost host = Open())
            {
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                    Console.WriteLine("AuthorizationSubscriber listening at " + endpoint.Address);
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
