// Stand-in for the maker's native BloomFilter.dll: one real Bloom filter behind the six
// functions that NativeOFR.cs imports, returning its ERROR_TYPE values.
#include <algorithm>
#include <cmath>
#include <cstdint>
#include <fstream>
#include <string>
#include <vector>

enum ERROR_TYPE
{
    MD5_DOES_NOT_EXIST_IN_THE_BLOOM_FILTER = 1,
    MD5_EXIST_IN_THE_BLOOM_FILTER = 2,
    BLOOM_FILTER_FILE_NOT_FOUND = 3,
    BLOOM_FILTER_CONFIG_SUCCESS = 4,
    BLOOM_FILTER_POINTER_IS_NULL = 5,
    BLOOM_FILTER_READ_FAIL = 6
};

struct BloomFilter
{
    std::vector<bool> bits;
    uint32_t numberOfHashFunctions = 0, hash1 = 0, hash2 = 0;
};

static BloomFilter filter;

// FNV-1a started from the seed.
static uint32_t Hash(const char* key, uint32_t seed)
{
    for (; *key; ++key)
        seed = (seed ^ (unsigned char)*key) * 16777619u;
    return seed;
}

extern "C"
{
    BloomFilter* CreateBloomFilterClass()
    {
        return &filter;
    }

    void BitsSetForKey(const char* md5ToCheck, uint32_t* bits, uint32_t numberOfBits)
    {
        uint64_t m = numberOfBits ? numberOfBits : filter.bits.size();
        uint64_t h1 = Hash(md5ToCheck, filter.hash1), h2 = Hash(md5ToCheck, filter.hash2);
        for (uint32_t i = 0; i < filter.numberOfHashFunctions; ++i)
            bits[i] = (uint32_t)((h1 + i * h2) % m);
    }

    ERROR_TYPE ConfigBloomFilter(BloomFilter* bloomFilter, const char* filePath, double falsePositiveRate, uint32_t hash1, uint32_t hash2)
    {
        *bloomFilter = BloomFilter();
        std::ifstream file(filePath ? filePath : "");
        if (!file)
            return BLOOM_FILTER_FILE_NOT_FOUND;
        std::vector<std::string> keys;
        for (std::string line; std::getline(file, line);)
            if (!line.empty())
                keys.push_back(line);
        if (keys.empty() || !(falsePositiveRate > 0 && falsePositiveRate < 1))
            return BLOOM_FILTER_READ_FAIL;

        double n = keys.size(), m = std::ceil(-n * std::log(falsePositiveRate) / (std::log(2) * std::log(2)));
        bloomFilter->bits.assign((size_t)m, false);
        bloomFilter->numberOfHashFunctions = std::max(1L, std::lround(m / n * std::log(2)));
        bloomFilter->hash1 = hash1;
        bloomFilter->hash2 = hash2;
        std::vector<uint32_t> positions(bloomFilter->numberOfHashFunctions);
        for (const std::string& key : keys)
        {
            BitsSetForKey(key.c_str(), positions.data(), 0);
            for (uint32_t position : positions)
                bloomFilter->bits[position] = true;
        }
        return BLOOM_FILTER_CONFIG_SUCCESS;
    }

    ERROR_TYPE DoesKeyExistInBloomFilter(BloomFilter* bloomFilter, const char* md5ToCheck)
    {
        if (!bloomFilter)
            return BLOOM_FILTER_POINTER_IS_NULL;
        if (!bloomFilter->numberOfHashFunctions)
            return BLOOM_FILTER_FILE_NOT_FOUND;
        std::vector<uint32_t> positions(bloomFilter->numberOfHashFunctions);
        BitsSetForKey(md5ToCheck, positions.data(), 0);
        for (uint32_t position : positions)
            if (!bloomFilter->bits[position])
                return MD5_DOES_NOT_EXIST_IN_THE_BLOOM_FILTER;
        return MD5_EXIST_IN_THE_BLOOM_FILTER;
    }

    uint32_t GetTotalNumberOfBits(BloomFilter* bloomFilter)
    {
        return bloomFilter->bits.size();
    }

    uint32_t GetNumberOfHashFunctions(BloomFilter* bloomFilter)
    {
        return bloomFilter->numberOfHashFunctions;
    }
}
