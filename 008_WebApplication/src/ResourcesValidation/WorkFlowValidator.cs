/*
 * Validates a workflow resource with FluentValidation: its name, nodes, links and note, plus the
 * shape of the graph they form. All rules are declared in the constructor. The named predicate
 * methods cover duplicate links, exactly one head node, at least one end node, and a head-to-end
 * path. The path check is a breadth-first search over the links. The node predicates return false
 * on null or empty node lists, so an empty graph also fails those rules alongside the NotEmpty
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Renvevio.Resources;

namespace WebApplication.ResourcesValidation
{
    public class WorkFlowValidator : BaseValidator<WorkFlowResource>
    {
        public WorkFlowValidator()
        {
            RuleFor(o => o.Name)
                .NotEmpty()
                .WithName("流程名称")
                .WithMessage("{PropertyName}不可为空");

            RuleFor(o => o.Name)
                .MaximumLength(24)
                .WithName("流程名称")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");

            RuleFor(o => o.NodeDataArray)
                .NotEmpty()
                .WithName("流程结点")
                .WithMessage("{PropertyName}不能为空");

            // Per-node validation is registered only for a non-empty node list; the empty case is
            // already reported by the NotEmpty rule above.
            When(o => o.NodeDataArray != null && o.NodeDataArray.Any(), () =>
            {
                RuleForEach(o => o.NodeDataArray)
                    .SetValidator(new WorkFlowActivityValidator());
            });

            RuleFor(o => o.LinkDataArray)
                .NotEmpty()
                .WithName("流程流向")
                .WithMessage("{PropertyName}不能为空");

            RuleFor(o => o.LinkDataArray)
                .Must(NoDuplicates)
                .WithName("流程流向")
                .WithMessage("{PropertyName}不能重复");

            When(o => o.LinkDataArray != null && o.LinkDataArray.Any(), () =>
            {
                RuleForEach(o => o.LinkDataArray)
                  .SetValidator(new WorkFlowDirectionValidator());
            });

            When(o => o.LinkDataArray != null && o.LinkDataArray.Any(), () =>
            {
                // Rejects self-links, e.g. From 3 To 3.
                RuleForEach(o => o.LinkDataArray)
                    .Must(o => o.From != o.To)
                    .WithName("流程流向")
                    .WithMessage("{PropertyName}起始和目标结点不能相同");
            });

            RuleFor(o => o.NodeDataArray)
                .Must(OnlyOneHead)
                .WithName("流程图")
                .WithMessage("{PropertyName}只能有一个起始结点");

            RuleFor(o => o.NodeDataArray)
                .Must(MoreThanZeroEnd)
                .WithName("流程图")
                .WithMessage("{PropertyName}至少需要一个结束结点");

            RuleFor(o => o)
                .Must(DataIntegrity)
                .WithName("流程图")
                .WithMessage("{PropertyName}至少需要一条从起始到结束的流转路径");

            // The 4000-character limit is checked only when the note has visible text.
            RuleFor(o => o.Note)
                .MaximumLength(1000 * 4)
                .When(o => !String.IsNullOrWhiteSpace(o.Note))
                .WithName("备注")
                .WithMessage("{PropertyName}最多{MaxLength}个字符");
        }

        /// <summary>
        /// Two links are duplicates only when both From and To match: (1,2) and (2,1) are distinct,
        /// while (1,2) twice fails. A null list passes here and is left to the NotEmpty rule.
        /// </summary>
        public bool NoDuplicates(IList<WorkFlowDirectionResource> directions)
        {
            if (directions == null) return true;

            var exists = new List<KeyValuePair<int, int>>(directions.Count);

            foreach (var direction in directions)
            {
                var pair = new KeyValuePair<int, int>(direction.From, direction.To);

                // List.Contains is a linear scan, so the whole check is quadratic in the number of
                // links.
                if (exists.Contains(pair)) return false;

                exists.Add(pair);
            }

            return true;
        }

        /// <summary>
        /// Zero heads or two heads both fail, as does a null or empty list.
        /// </summary>
        public bool OnlyOneHead(IList<WorkFlowActivityResource> nodes)
        {
            if (nodes == null || !nodes.Any())
            {
                return false;
            }

            return nodes.Count(e => e.Type == (int)Renvevio.DomainModels.WorkflowActivityType.Head) == 1;
        }

        public bool MoreThanZeroEnd(IList<WorkFlowActivityResource> nodes)
        {
            if (nodes == null || !nodes.Any())
            {
                return false;
            }

            return nodes.Count(e => e.Type == (int)Renvevio.DomainModels.WorkflowActivityType.End) > 0;
        }

        /// <summary>
        /// Starts a breadth-first search from every Head node and returns true as soon as any End
        /// node is dequeued. For example, with nodes 1 (Head), 2 and 3 (End) and links 1→2 and 2→3,
        /// the search dequeues 1, enqueues 2, then enqueues 3 and stops on it.
        /// </summary>
        public bool DataIntegrity(WorkFlowResource resource)
        {
            var nodes = resource.NodeDataArray;
            var links = resource.LinkDataArray;

            if (nodes == null || !nodes.Any() || links == null || !links.Any())
            {
                return false;
            }

            var result = false;
            var heads = new Queue<WorkFlowActivityResource>(nodes.Where(e => e.Type == (int)Renvevio.DomainModels.WorkflowActivityType.Head));
            var visited = new HashSet<int>();

            while (heads.Any())
            {
                var head = heads.Dequeue();

                // HashSet.Add returns false for an already-seen key, so cycles such as 1→2→1
                // cannot loop forever.
                if (!visited.Add(head.Key)) continue;

                if (head.Type == (int)Renvevio.DomainModels.WorkflowActivityType.End)
                {
                    result = true;
                    break;
                }

                var nexts = links.Where(e => e.From == head.Key).Select(e => e.To).ToList();
                // Targets are resolved against the node list by Key, so links to keys with no
                // matching node lead nowhere.
                var adjasents = nodes.Where(e => nexts.Contains(e.Key));

                foreach (var adjasent in adjasents)
                {
                    heads.Enqueue(adjasent);
                }
            }

            return result;
        }
    }
}
