/*
 * A rule decorator that gives each running rule a transaction slot named "_transaction:" plus the
 * rule's unique id. Before the rule runs, it joins the parent rule's transaction or starts a new
 * one, according to the configured TransactionSupport. After the rule runs, it votes rollback for
 * an unvoted failure, leaves the transaction and clears the slot.
 */
using System;
using System.Xml;
using Swaf;
using Swaf.IO;
using Swaf.Configuration;
using Swaf.BizRule;
using Swaf.Container;

namespace Swaf.DataAccess
{
      /// <summary>
      /// Summary description for RuleTransactionDecorator.
      /// </summary>
      public class RuleTransactionDecorator : IRuleDecorator
      {
            protected String m_name;
            protected TransactionSupport m_support = TransactionSupport.uses;

            public RuleTransactionDecorator(string name, string val, object extraInfo)
            {
                  m_name = name;
                  // val is matched case-insensitively to a TransactionSupport name; an unknown
                  // name makes Enum.Parse throw ArgumentException.
                  m_support = (TransactionSupport)Enum.Parse(typeof(TransactionSupport), val, true);
            }

            public string Value
            {
                  get { return m_support.ToString(); }
            }

            public string Name
            {
                  get { return m_name; }
            }

            public object decorateInstance(object theInst)
            {
                  return theInst;
            }

            public bool IsStandin
            {
                  get { return true; }
            }

            public bool preRuleExecution(IRunningRule rule)
            {
                  // look up the transaction held for the parent rule


                  if (m_support != TransactionSupport.none)
                  {
                        string transactionKey = string.Empty;
                        ITransactionManager trans = null;

                        // A parent's slot is keyed by the parent's id, e.g. "_transaction:42". A
                        // top-level rule reads its own "_transaction:" entry with an empty suffix.
                        if (rule.Parent != null)
                        {
                              long parentUniqueId = rule.Parent.UniqueId;
                              transactionKey = parentUniqueId.ToString();
                              trans = (ITransactionManager)rule.Parent["_transaction:" + transactionKey];
                        }
                        else
                        {
                              trans = (ITransactionManager)rule["_transaction:" + transactionKey];
                        }

                        // requiresNew always starts a new transaction, and requires starts one
                        // only when none was inherited. Other values keep the inherited
                        // transaction, which may be null.
                        if (m_support == TransactionSupport.requiresNew ||
                              (trans == null && m_support == TransactionSupport.requires))
                        {
                              trans = new BasicTransaction();
                        }

                        if (trans != null)
                        {
                              trans.addParticipant(rule.UniqueId);
                        }

                        // The slot is written even when trans is null; with support none, nothing
                        // is stored.
                        rule["_transaction:" + rule.UniqueId.ToString()] = trans;
                  }

                  return true;
            }

            public void postRuleExecution(IRunningRule rule, ref object ruleReturn, ref Exception ruleException)
            {
                  ITransactionManager trans = (ITransactionManager)rule["_transaction:" + rule.UniqueId.ToString()];
                  if (trans != null)
                  {
                        // Rollback is voted only when the rule raised an exception and had not
                        // voted itself. The manager must also implement ITransaction for this
                        // cast.
                        if (!trans.hasIdentityVoted(rule.UniqueId) && ruleException != null)
                        {
                              // If we have caught an exception with the 'success' of the transaction...intervene and roll back the transaction.
                              // Without any explicit call to commit...it should roll back automatically.
                              ((ITransaction)trans).voteRollBack();
                        }

                        trans.removeParticipant(rule.UniqueId);
                        // Clearing the slot stops later reads of this rule's entry from seeing a
                        // finished transaction.
                        rule["_transaction:" + rule.UniqueId.ToString()] = null;
                  }
            }
      }
}
