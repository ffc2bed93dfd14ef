/*
 * Stands in for ST1DllInfo.dll. State folder "info": "cell_type" (the cellular module's type word)
 * and "ec_version" (the EC firmware version word, major in the high byte). A missing value fails.
 */
#include "stub.h"

static BOOL read_word(const char *name, uint16_t *word)
{
	long long v;
	if (!word || stub_read_value(name, &v) != 0)
		return FALSE;
	*word = (uint16_t)v;
	return TRUE;
}

BOOL GetCellType(uint16_t *cellType)
{
	return read_word("info/cell_type", cellType);
}

BOOL GetEcVersion(uint16_t *ecVersion)
{
	return read_word("info/ec_version", ecVersion);
}
