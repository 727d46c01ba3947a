namespace RadZen.DCMQ.App.Messages;

/// <summary>
/// Asks the dashboard for the configuration dialog of a queue.
/// </summary>
public class ConfigureQueueMessage
{
	public ConfigureQueueMessage(string queueID)
	{
		QueueID = queueID;
	}

	public string QueueID { get; }
}

/// <summary>
/// A queue definition was created or changed.
/// </summary>
public class QueueConfigurationUpdatedMessage
{
	public QueueConfigurationUpdatedMessage(string queueID)
	{
		QueueID = queueID;
	}

	public string QueueID { get; }
}

/// <summary>
/// Asks the dashboard for confirmation to delete a queue.
/// </summary>
public class DeleteQueueMessage
{
	public DeleteQueueMessage(string queueID)
	{
		QueueID = queueID;
	}

	public string QueueID { get; }
}

/// <summary>
/// A queue was removed with its entries and routing rules.
/// </summary>
public class QueueDeletedMessage
{
	public QueueDeletedMessage(string queueID)
	{
		QueueID = queueID;
	}

	public string QueueID { get; }
}

/// <summary>
/// A routing rule was created or changed.
/// </summary>
public class RoutingRuleUpdatedMessage
{
	public RoutingRuleUpdatedMessage(string ruleID)
	{
		RuleID = ruleID;
	}

	public string RuleID { get; }
}

/// <summary>
/// A routing rule was deleted.
/// </summary>
public class RoutingRuleDeletedMessage
{
	public RoutingRuleDeletedMessage(string ruleID)
	{
		RuleID = ruleID;
	}

	public string RuleID { get; }
}

/// <summary>
/// All cancellable entries of a queue ("orphan" for the unassigned ones) were cancelled.
/// </summary>
public class QueueEntriesCancelledMessage
{
	public QueueEntriesCancelledMessage(string queueID)
	{
		QueueID = queueID;
	}

	public string QueueID { get; }
}

/// <summary>
/// All failed entries of a queue were queued again.
/// </summary>
public class QueueEntriesRequeuedMessage
{
	public QueueEntriesRequeuedMessage(string queueID)
	{
		QueueID = queueID;
	}

	public string QueueID { get; }
}
