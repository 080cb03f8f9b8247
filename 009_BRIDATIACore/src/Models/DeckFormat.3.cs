namespace BRIDATIA.Core.Models;
