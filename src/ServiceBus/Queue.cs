/*
 * Sends and receives string messages on Azure Storage queues and lists queue names. Every public
 * call reads the connection string from WebAPI.Common first and builds a fresh client each time.
 * EnqueueAsync makes sure the queue exists through _CreateQueueIfNotExist, then sends with the
 * time-to-live given to the constructor. DequeueAsync receives one message and deletes it right
 * away. The methods share no state beyond that expiration and the optional logger, and failures
 * that are caught go through _WriteToLog and show up as false, an empty list or an empty string.
 */
using Azure;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Core;

namespace MellaZa.ServiceBus
{
  public class Queue
  {
    /// <summary>
    /// Class label written with every log entry.
    /// </summary>
    private string _CLASS = "AzureQueue";

    /// <summary>
    /// Optional; when null, _WriteToLog writes nothing.
    /// </summary>
    private ILogger _logger = null;

    /// <summary>
    /// Set by the constructor from its argument and passed as timeToLive on every send; null leaves
    /// the message lifetime to the service.
    /// </summary>
    private TimeSpan? _message_expiration = new TimeSpan(0, 5, 0);

    public Queue( TimeSpan? message_expiration = null, ILogger logger = null )
    {
      _message_expiration = message_expiration;
      _logger = logger;
    }


    /// <summary>
    /// Static, so the key string is available without a Queue instance; it returns the same literal
    /// on every call.
    /// </summary>
    public static string GetQueueAccountConnectionStringKey()
    {
      return "QUEUE_CONNECTION_STRING";
    }

    //CreateIfNotExistsAsync
    private async Task<bool>
    _CreateQueueIfNotExist(QueueClient client,
                           string queue_name)
    {
      bool success = false;

      Response? r = null;
      try
      {
        r = await client.CreateIfNotExistsAsync();
        // A null response counts as success; otherwise the response's IsError flag decides.
        success = ( r == null );
        if ( !success )
          success = !r.IsError;

        if ( !success )
        {
          _WriteToLog("EnqueueAsync", "Failed to create a queue named : " + queue_name);
        }
      }
      catch ( Exception ex )
      {
        // The exception is swallowed after logging, so the caller only sees false.
        _WriteToLog("_CreateQueueIfNotExist", "Failed to create a queue named : " + queue_name + ", " + ex.Message);
      }

      return success;
    }


    public async Task<bool> EnqueueAsync(string queue_name, string data)
    {
      bool success = false;

      // The connection string is fetched on every call; null or empty stops here with a false
      // result.
      var connection_string = await WebAPI.Common.GetQueueConnectionString();
      if ( !string.IsNullOrEmpty(connection_string) )
      {
        if ( !string.IsNullOrEmpty(queue_name) )
        {
          //Send a message to our queue
          QueueClient queueClient = new QueueClient(connection_string, queue_name);

          // Sending is attempted only when the queue exists or was just created.
          if ( await _CreateQueueIfNotExist(queueClient, queue_name) )
          {
            // The message is visible immediately and lives for _message_expiration; an exception
            // thrown by the send itself is not caught here and reaches the caller.
            Response<SendReceipt> response = await 
                                        queueClient.SendMessageAsync(data,
                                                                     visibilityTimeout: null,
                                                                     timeToLive: _message_expiration);
            try
            {
              // A non-empty MessageId in the receipt is taken as proof that the message was
              // stored.
              success = !string.IsNullOrEmpty(response.Value.MessageId);
            }
            catch ( Exception ex)
            {
              success = false;
              _WriteToLog("EnqueueAsync", "Failed to enqueue message, queue name : " + queue_name + ", " + ex.Message);
            }
          }
        }
        else
        {
          _WriteToLog("EnqueueAsync", "Queue name invalid.");
        }
      }
      else
        _WriteToLog("EnqueueAsync", "Failed to get Azure Queue connection string");

      return success;
    }

    public async Task<List<string>> ListQueuesAsync(string prefix = "", string filter = "")
    {
      List<string> queues = new List<string>();

      var connection_string = await WebAPI.Common.GetQueueConnectionString();
      if ( !string.IsNullOrEmpty(connection_string) )
      {
        var queueServiceClient = new QueueServiceClient(connection_string);
        // An empty prefix is passed as null so the service returns every queue; QueueTraits.None
        // asks for names without metadata.
        var queue_names = queueServiceClient.GetQueuesAsync(traits: QueueTraits.None,
                                                            string.IsNullOrEmpty(prefix) ? null : prefix);

        await foreach ( var qi in queue_names )
        {
          // The filter is a case-sensitive substring test applied on the client after listing.
          // Example: filter "cam" keeps "cam1" and "mycam" but drops "door1".
          if ( string.IsNullOrEmpty(filter) || 
               ( !string.IsNullOrEmpty(filter) && qi.Name.Contains(filter) ) )
          {
            queues.Add(qi.Name);
          }
        }
      }

      // Without a connection string the list is empty and nothing is logged.
      return queues;
    }

    public async Task<string> DequeueAsync(string queue_name)
    {
      // Stays empty when nothing is received, including when the queue is empty, so a message with
      // an empty body looks the same to the caller.
      var data = string.Empty;

      var connection_string = await WebAPI.Common.GetQueueConnectionString();
      if ( !string.IsNullOrEmpty(connection_string) )
      {
        if ( !string.IsNullOrEmpty(queue_name) )
        {
          QueueClient queueClient = new QueueClient(connection_string, queue_name);


          bool success = false;

          //Get a message from the queue
          Response<QueueMessage>? response_message = null;
          try
          {
            // When the queue is empty the response's Value is null, which leaves success false.
            response_message = await queueClient.ReceiveMessageAsync();
            if (response_message!=null)
            if (response_message.Value != null)
            {
              // BinaryData.ToString decodes the body as UTF-8.
              data = response_message.Value.Body.ToString();
              success = true;
            }
          }
          catch (Exception ex)
          {
            _WriteToLog("DequeueAsync", $"Failed to receive message, queue name : {queue_name}, {ex.Message}.");            
          }

          // Deletion runs only after a successful receive, using the MessageId and PopReceipt from
          // that same receive.
          if ( success )
          {
            try
            {       
              var delete_response = await queueClient.DeleteMessageAsync(response_message.Value.MessageId, response_message.Value.PopReceipt);
              if ( delete_response == null || delete_response.IsError )
              {
                // A failed delete is only logged and the data is still returned; the message
                // becomes visible again after its visibility timeout, so it can be received a
                // second time.
                _WriteToLog("DequeueAsync", "Failed to delete message, queue name : " + queue_name + ", DeleteMessageAsync return error.");
              }
            }
            catch ( Exception ex)
            {
              _WriteToLog("DequeueAsync", $"Failed to delete message, queue name : {queue_name}, {ex.Message}.");
            }
          }

        }
        else
        {
          _WriteToLog("DequeueAsync", "Queue name invalid.");
        }
      }
      else
        _WriteToLog("DequeueAsync", "Failed to get connection string, " + connection_string + " not found in dictionary");

      return data;
    }

    private void _WriteToLog(string method_name, string message)
    {
      // Every entry is logged at ERROR level; nothing happens when no logger was given.
      _logger?.Write(Loglevel.ERROR, _CLASS, method_name, message);
    }

  }
}
