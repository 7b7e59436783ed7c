using System.Collections.Generic;

namespace SoftwareManager
{
    public partial class SoftwareManagerService
    {
        /// <summary>
        /// Holds the connection-type and message-type enums and the text prefix used for each
        /// message. Connection classes inherit from it so they can use these names without
        /// qualification.
        /// </summary>
        public class ConnectionClassTypes : ConnectionBaseClass 
        {
            /// <summary>
            /// Role a connection takes once the first exchange has identified it. Relay is only
            /// ever assigned locally, when a slave server forwards a client to the master.
            /// </summary>
            public enum ConnectionTypeEnum
            {
                Unknown,
                Client,
                Server,
                Info,
                Relay
            }


            /// <summary>
            /// Every message the protocol knows. Unknown stands for a message that could not be
            /// classified.
            /// </summary>
            public enum MessageType
            {
                Unknown,
                Affirmative,
                Negative,
                ClientRendition,
                ClientRenditionResponse,
                ClientGreetingResponse,
                ClientGreeting,
                AdditionalInfoRequest,
                LicenseFileFragmentReply,
                NoMoreLicenseFileFragmentsReply,
                ProductRegistration,
                ReservationReleased,
                ReservationOverridden,
                ProductRelease,
                ServerInfoRequest,
                ClientInfoRequest,
                ProductRegistrationRequest,
                StopServer,
                ReleaseNotify,
                NewOptions,
                NewReservations,
                NewLicenseFileFragments,
                LicenseServerInfo,
                ClientInfo,
                NewKick,
                RelayStarting,
                RelaySwitch,
                ConnectionStrap,
                ServerProductAccept,
                ServerProductRelease,
                ServerBindRequest,
                BackupServerListRequest,
                AddVirtualClient,
                AddVirtualClientAccept,
                AddVirtualClientProductRequest,
                AddVirtualClientProductAccept,
                RemoveVirtualClient,
                RemoveVirtualClientProduct
            }

            /// <summary>
            /// Maps each message type to the literal prefix sent on the wire. Prefixes ending in
            /// '.' carry no payload; those ending in ':' are followed by a payload. Unknown has no
            /// entry, so looking it up with the indexer throws. The BackupServerListRequest entry
            /// ends in ".:", so it must stay exactly as written for peers that match on it.
            /// </summary>
            public static Dictionary<MessageType, string> MessageMap = new Dictionary<MessageType, string>()
            {
                {MessageType.Affirmative, "Affirmative."},
                {MessageType.Negative, "Negative."},
                {MessageType.ClientRendition, "ClientRendition:"},
                {MessageType.ClientRenditionResponse, "ClientRenditionResponse:"},
                {MessageType.ClientGreetingResponse, "ClientGreetingResponse:"},
                {MessageType.ClientGreeting, "ClientGreeting:"},
                {MessageType.AdditionalInfoRequest, "AdditionalInfoRequest."},
                {MessageType.LicenseFileFragmentReply, "LicenseFileFragmentReply:"},
                {MessageType.NoMoreLicenseFileFragmentsReply, "NoMoreLicenseFileFragmentsReply:"},
                {MessageType.ProductRegistration, "ProductRegistration:"},
                {MessageType.ReservationReleased, "ReservationReleased:"},
                {MessageType.ReservationOverridden, "ReservationOverridden:"},
                {MessageType.ProductRelease, "ProductRelease:"},
                {MessageType.ServerInfoRequest, "ServerInfoRequest."},
                {MessageType.ClientInfoRequest, "ClientInfoRequest:"},
                {MessageType.ProductRegistrationRequest,"ProductRegistrationRequest:"},
                {MessageType.StopServer,"StopServer."},
                {MessageType.ReleaseNotify, "ReleaseNotify:"},
                {MessageType.NewOptions,"NewOptions:"},
                {MessageType.NewReservations, "NewReservations:"},
                {MessageType.NewLicenseFileFragments, "NewLicenseFileFragments:"},
                {MessageType.LicenseServerInfo, "LicenseServerInfo:"},
                {MessageType.ClientInfo, "ClientInfo:"},
                {MessageType.NewKick, "NewKick:"},
                {MessageType.RelayStarting, "RelayStarting."},
                {MessageType.RelaySwitch, "RelaySwitch:"},
                {MessageType.ConnectionStrap, "ConnectionStrap:"},
                {MessageType.ServerProductAccept, "ServerProductAccept:"},
                {MessageType.ServerProductRelease, "ServerProductRelease:"},
                {MessageType.ServerBindRequest, "ServerBindRequest:"},
                {MessageType.BackupServerListRequest, "BackupServerListRequest.:"},
                {MessageType.AddVirtualClient, "AddVirtualClient:"},
                {MessageType.AddVirtualClientAccept, "AddVirtualClientAccept:"},
                {MessageType.AddVirtualClientProductRequest, "AddVirtualClientProductRequest:"},
                {MessageType.AddVirtualClientProductAccept, "AddVirtualClientProductAccept:"},
                {MessageType.RemoveVirtualClient, "RemoveVirtualClient:"},
                {MessageType.RemoveVirtualClientProduct, "RemoveVirtualClientProduct:"}
            };

            
        }




    }
}
